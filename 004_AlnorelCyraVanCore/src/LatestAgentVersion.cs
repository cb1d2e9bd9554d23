/*
 * Fetches the newest agent version from an XML file under a configurable base URL and caches it
 * for five minutes in one shared record. GetAsync returns the cached value while it is fresh;
 * otherwise it downloads the file, reads the root's version element and checks it with TryParse.
 * Any failure logs a warning and uses the compiled-in fallback, so a version string is always
 * returned. Get is the blocking wrapper around GetAsync.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NLog;

namespace Alnorel.CyraVan.Core;


public static class LatestAgentVersion
{
	public const string DefaultStaticUrl = "https://static.updates.example";

	private const string FallbackVersion = "1.7.40";

	public static string StaticUrl { get; set; } = DefaultStaticUrl;

	private static readonly Logger logger = LogManager.GetCurrentClassLogger();
	private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);
	private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
	/// <summary>
	/// Version and expiry live in one record that is swapped as a whole, so a reader never sees a
	/// version paired with another fetch's expiry.
	/// </summary>
	private static volatile CachedVersion? cached;

	public static string Get()
	{
		// Task.Run moves the await off the caller's synchronization context before blocking on the
		// result.
		return Task.Run(GetAsync).GetAwaiter().GetResult();
	}

	public static async Task<string> GetAsync()
	{
		var current = cached;
		if (current != null && current.ExpiresUtc > DateTime.UtcNow)
		{
			return current.Version;
		}

		var xmlUrl = $"{StaticUrl.TrimEnd('/')}/cyravan_version.xml";

		string? version;
		try
		{
			var xml = await httpClient.GetStringAsync(xmlUrl);
			version = XDocument.Parse(xml).Root?.Element("version")?.Value.Trim();
			if (!TryParse(version, out _))
			{
				throw new FormatException($"Invalid agent version '{version}'");
			}
		}
		catch (Exception ex)
		{
			logger.Warn(ex, "Failed to read the latest agent version from {XmlUrl}, falling back to compiled version {FallbackVersion}", xmlUrl, FallbackVersion);
			version = FallbackVersion;
		}

		// The fallback is cached too, so a failing server is only tried again after five minutes.
		cached = new CachedVersion(version!, DateTime.UtcNow.Add(CacheDuration));
		return version!;
	}

	public static bool TryParse(object? value, out Version? version)
	{
		version = null;
		var match = Regex.Match(value?.ToString() ?? "", @"^\s*v?(\d+(\.\d+){1,3})");
		return match.Success && Version.TryParse(match.Groups[1].Value, out version);
	}

	private sealed record CachedVersion(string Version, DateTime ExpiresUtc);
}
