using System;

namespace Alnorel.CyraVan.Core.App.Grafana.Reporting;

/// <summary>
/// Shared instance-to-Influx-row matching for the connectivity views.
/// </summary>
public static class InstanceConnectivity
{
    /// <summary>Does a row, carrying the raw targeting strings it was written with, belong to this instance?
    /// <paramref name="serverName"/> is the instance's stored server name; <paramref name="azurePool"/> the
    /// instance's Azure pool; <paramref name="influxServerRaw"/> the raw server string on the row;
    /// <paramref name="influxDatabase"/> the raw database name; <paramref name="influxObject"/> the raw pool
    /// tag (the pool name, or <c>&lt;No Pool&gt;</c>).</summary>
    public static bool Matches(string? serverName, string? azurePool, string? influxServerRaw, string? influxDatabase, string? influxObject)
    {
        string raw      = (influxServerRaw?.Trim() ?? string.Empty);
        // The host part before the first dot, e.g. "sql01.corp.local" gives "sql01"; without a dot
        // it equals raw.
        string rawShort = raw.Split('.').Length > 0 ? raw.Split('.')[0] : string.Empty;
        string stored   = (serverName?.Trim() ?? string.Empty);
        string db       = influxDatabase ?? string.Empty;
        string obj      = influxObject ?? string.Empty;

        // A row with no server string never matches, whatever its database or pool.
        if (string.IsNullOrEmpty(raw))
        {
            return false;
        }

        // Server-only rows also try a colon as a backslash, so raw "host:inst" matches stored
        // "host\inst".
        if (string.IsNullOrEmpty(db) && string.IsNullOrEmpty(obj))
        {
            // No database, no pool: match on the server alone.
            return stored.Equals(raw.Replace(':', '\\'), StringComparison.OrdinalIgnoreCase)
                || stored.Equals(raw, StringComparison.OrdinalIgnoreCase)
                || stored.Equals(rawShort, StringComparison.OrdinalIgnoreCase);
        }

        // The "<No Pool>" tag is compared case-sensitively; the stored name must be
        // server\database, e.g. "sql01\Sales" or "sql01.corp.local\Sales".
        if (obj == "<No Pool>")
        {
            // No pool: match on server plus database.
            return stored.Equals(raw + "\\" + db, StringComparison.OrdinalIgnoreCase)
                || stored.Equals(rawShort + "\\" + db, StringComparison.OrdinalIgnoreCase);
        }

        // Pooled row without a database: the pool disambiguates.
        return !string.IsNullOrEmpty(obj) && string.IsNullOrEmpty(db)
            && !string.IsNullOrEmpty(azurePool)
            && azurePool.Equals(obj, StringComparison.OrdinalIgnoreCase);
    }
}
