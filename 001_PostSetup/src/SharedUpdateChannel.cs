/// <summary>
/// Holds the update channel address passed to the auto-updater service.
/// </summary>
internal static class SharedUpdateChannel
{
    public const string VersionXmlUrl = "https://updates.example/product_version.xml";
}
