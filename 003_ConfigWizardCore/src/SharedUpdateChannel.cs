/// <summary>
/// Holds the update feed address that AppConfig passes to the auto-updater service.
/// </summary>
internal static class SharedUpdateChannel
{
    public const string VersionXmlUrl = "https://static.service.example/version.xml";
}
