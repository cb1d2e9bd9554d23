/*
 * Reads the latest hub release, a version plus MSI and DEB download URLs, from a JSON file under
 * the same base URL as the agent version, and caches it for five minutes. There is no fallback
 * here: any download or parse failure gives null, and that null is cached and returned until the
 * entry expires.
 */
using System.Net.Http;
using System.Text.Json;
using NLog;

namespace Alnorel.CyraVan.Core;


public sealed record HubRelease(string Version, string MsiUrl, string DebUrl);

public static class LatestHubRelease
{
	private static readonly Logger logger = LogManager.GetCurrentClassLogger();
	private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);
	private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
	private static volatile Cached? cached;

	public static async Task<HubRelease?> GetAsync()
	{
		var current = cached;
		if (current != null && current.ExpiresUtc > DateTime.UtcNow)
		{
			return current.Release;
		}

		var url = $"{LatestAgentVersion.StaticUrl.TrimEnd('/')}/hub/latest.json";
		HubRelease? release = null;

		try
		{
			var json = await httpClient.GetStringAsync(url);
			var root = JsonDocument.Parse(json).RootElement;
			// GetProperty throws when a key is missing, which sends an incomplete file to the
			// catch.
			release = new HubRelease(
				root.GetProperty("version").GetString()!,
				root.GetProperty("msi").GetString()!,
				root.GetProperty("deb").GetString()!);
		}
		catch (Exception ex)
		{
			logger.Warn(ex, "Failed to read the latest CyraVan Hub release from {Url}", url);
		}

		cached = new Cached(release, DateTime.UtcNow.Add(CacheDuration));
		return release;
	}

	private sealed record Cached(HubRelease? Release, DateTime ExpiresUtc);
}
