/// <summary>
/// Holds the default version-check XML URL used by the command line and Program.
/// </summary>
internal static class SharedUpdateChannel
{
	public const string VersionXmlUrl = "https://static.cyravan.app/cyravan_version.xml";
}
