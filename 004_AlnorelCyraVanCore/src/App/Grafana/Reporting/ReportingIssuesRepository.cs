/*
 * Runs issue rollup queries against each organization's own SQL database in parallel and joins all
 * result rows into one JSON array string. Each public method supplies a per-connection query
 * delegate to FanOutAsync, which runs RunOrgAsync for every organization. RunOrgAsync opens the
 * connection under a 20-second limit, stamps each row with the organization name and id, and turns
 * a timeout or error into null. FanOutAsync then skips that organization, so a failing database
 * leaves its rows out instead of failing the whole request. All queries share the same instance
 * expression and filter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Alnorel.CyraVan.Core.Compliance;
using Microsoft.Extensions.Logging;

namespace Alnorel.CyraVan.Core.App.Grafana.Reporting
{
    /// <summary>
    /// Issue rollups executed per organization. The @instance filter takes a comma-separated
    /// list of instances (NULL, '' or '.*' means all).
    /// </summary>
    internal sealed class ReportingIssuesRepository : IReportingIssuesRepository
    {
        private static readonly TimeSpan PerOrgTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Uses the evaluation's instance name, falling back to the issue's server name, swaps the
        /// backslash for a colon and uses 'unknown' when both are null, so HOST\SQL01 becomes
        /// HOST:SQL01. The SELECT and GROUP BY texts below repeat this expression inline, so a
        /// change here must be made there too.
        /// </summary>
        private const string Instance = "COALESCE(REPLACE(COALESCE(e.sql_instance, i.server_name), '\\', ':'), 'unknown')";
        /// <summary>
        /// NULL, '' or '.*' match all rows. Any other value is split on commas and trimmed, and
        /// each part is compared with the colon form above, so a caller passes "HOST:SQL01, HOST2".
        /// </summary>
        private const string InstanceFilter = "(@instance IS NULL OR @instance = '' OR @instance = '.*' OR " + Instance + " IN (SELECT LTRIM(RTRIM(value)) FROM STRING_SPLIT(@instance, ',')))";

        private readonly ILogger<ReportingIssuesRepository> _logger;

        public ReportingIssuesRepository(ILogger<ReportingIssuesRepository> logger)
        {
            _logger = logger;
        }

        public Task<string> ByPredicateAsync(IReadOnlyList<Organization> orgs, string instance, CancellationToken ct = default)
        {
            // Counts open issues per instance, predicate, policy and severity. Each OUTER APPLY
            // picks a single predicate and policy row, preferring source 'CUSTOM' when both kinds
            // exist for an id. Issues without an evaluation result stay counted under 'unknown'.
            const string sql = @"
                SELECT COALESCE(REPLACE(COALESCE(e.sql_instance, i.server_name), '\', ':'), 'unknown') AS sql_instance,
                       COALESCE(ap.display_name, ap.name, 'unknown') AS predicate_name,
                       COALESCE(pol.name, 'unknown') AS policy_name,
                       COALESCE(i.severity, 'unknown') AS severity,
                       COUNT(*) AS open_issues
                FROM dbo.Issues AS i
                LEFT JOIN dbo.PolicyEvaluationResults AS e ON i.evaluationresult_id = e.evaluationresult_id
                OUTER APPLY (
                    SELECT TOP(1) name, display_name, policy_id
                    FROM dbo.All_Predicates WHERE predicate_id = e.predicate_id
                    ORDER BY CASE source WHEN 'CUSTOM' THEN 1 ELSE 2 END
                ) AS ap
                OUTER APPLY (
                    SELECT TOP(1) name
                    FROM dbo.All_Policies WHERE policy_id = ap.policy_id
                    ORDER BY CASE source WHEN 'CUSTOM' THEN 1 ELSE 2 END
                ) AS pol
                WHERE i.closed_date_utc IS NULL AND " + InstanceFilter + @"
                GROUP BY COALESCE(REPLACE(COALESCE(e.sql_instance, i.server_name), '\', ':'), 'unknown'), COALESCE(ap.display_name, ap.name, 'unknown'),
                         COALESCE(pol.name, 'unknown'), COALESCE(i.severity, 'unknown')";
            return FanOutAsync(orgs, "ByPredicate", ct, (conn, token) => ReadRowsAsync(conn, sql, instance, token));
        }

        public Task<string> ByTagAsync(IReadOnlyList<Organization> orgs, string instance, CancellationToken ct = default)
        {
            // OPENJSON yields one row per element of the tags JSON, so an issue with three tags
            // adds one to three groups. Issues whose tags are not valid JSON, and empty tag
            // values, are left out.
            const string sql = @"
                SELECT COALESCE(REPLACE(COALESCE(e.sql_instance, i.server_name), '\', ':'), 'unknown') AS sql_instance,
                       t.value AS tag,
                       COALESCE(i.severity, 'unknown') AS severity,
                       COUNT(*) AS open_issues
                FROM dbo.Issues AS i
                LEFT JOIN dbo.PolicyEvaluationResults AS e ON i.evaluationresult_id = e.evaluationresult_id
                CROSS APPLY OPENJSON(i.tags) AS t
                WHERE i.closed_date_utc IS NULL AND ISJSON(i.tags) = 1 AND t.value <> '' AND " + InstanceFilter + @"
                GROUP BY COALESCE(REPLACE(COALESCE(e.sql_instance, i.server_name), '\', ':'), 'unknown'), t.value, COALESCE(i.severity, 'unknown')";
            return FanOutAsync(orgs, "ByTag", ct, (conn, token) => ReadRowsAsync(conn, sql, instance, token));
        }

        public Task<string> DailyTrendAsync(IReadOnlyList<Organization> orgs, DateTime from, DateTime to, string instance, CancellationToken ct = default)
        {
            return FanOutAsync(orgs, "DailyTrend", ct, (conn, token) => DailyTrendOrgAsync(conn, from, to, instance, token));
        }

        // ---- fan-out helpers ----

        private async Task<string> FanOutAsync(IReadOnlyList<Organization> organizations, string label, CancellationToken ct, Func<SqlConnection, CancellationToken, Task<List<JsonObject>>> perOrg)
        {
            // A null organization list is treated as empty, which yields "[]".
            IReadOnlyList<Organization> orgs = organizations ?? Array.Empty<Organization>();
            Stopwatch sw = Stopwatch.StartNew();
            // Each organization gets its own connection, and all of them run at once.
            List<JsonObject>[] perOrgRows = await Task.WhenAll(orgs.Select(o => RunOrgAsync(o, label, perOrg, ct)));
            sw.Stop();
            _logger.LogInformation("Multi-org issues {Label}: {Count} orgs in parallel, total {Ms} ms", label, orgs.Count, sw.ElapsedMilliseconds);

            JsonArray array = new JsonArray();
            foreach (List<JsonObject> rows in perOrgRows)
            {
                // Null marks an organization that was skipped, timed out or failed.
                if (rows == null) continue;
                foreach (JsonObject row in rows) array.Add(row);
            }
            return array.ToJsonString();
        }

        private async Task<List<JsonObject>> RunOrgAsync(Organization org, string label, Func<SqlConnection, CancellationToken, Task<List<JsonObject>>> perOrg, CancellationToken ct)
        {
            // Organizations without connection info are skipped without a query.
            if (org?.SqlConnectionInfo == null) return null;
            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(PerOrgTimeout);
            try
            {
                await using SqlConnection conn = new SqlConnection(org.SqlConnectionInfo.ConnectionString);
                await conn.OpenAsync(timeoutCts.Token);
                List<JsonObject> rows = await perOrg(conn, timeoutCts.Token);
                foreach (JsonObject row in rows)
                {
                    // These keys are set after the query, so they overwrite any result column with
                    // the same name.
                    row["organization"] = org.Name;
                    row["orgId"] = org.Id;
                }
                return rows;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning("Multi-org issues {Label}: org {Org} timed out after {Timeout}s", label, org?.Name, PerOrgTimeout.TotalSeconds);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Multi-org issues {Label}: query failed for org {Org}", label, org?.Name);
                return null;
            }
        }

        private static async Task<List<JsonObject>> ReadRowsAsync(SqlConnection conn, string sql, string instance, CancellationToken ct)
        {
            await using SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // The server-side command timeout matches the per-organization limit.
            cmd.CommandTimeout = (int)PerOrgTimeout.TotalSeconds;
            // A null instance is sent as DBNull so the IS NULL branch of the filter matches every
            // row.
            cmd.Parameters.AddWithValue("@instance", (object)instance ?? DBNull.Value);

            await using SqlDataReader reader = await cmd.ExecuteReaderAsync(ct);
            // Column names are read once, so the JSON property names are exactly the SQL column
            // aliases.
            string[] names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            List<JsonObject> rows = new List<JsonObject>();
            while (await reader.ReadAsync(ct))
            {
                JsonObject row = new JsonObject();
                for (int i = 0; i < names.Length; i++)
                    row[names[i]] = reader.IsDBNull(i) ? null : ReportingSqlRepository.ToJson(reader.GetValue(i));
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Per-org daily trend: flow counts grouped by day, plus a baseline of open issues at
        /// the start of the window so running totals can be rolled forward per severity.
        /// </summary>
        private static async Task<List<JsonObject>> DailyTrendOrgAsync(SqlConnection conn, DateTime from, DateTime to, string instance, CancellationToken ct)
        {
            // The window is whole days from start up to but excluding end. A from at 10:00 on day
            // D and a to at 08:00 on day D+2 give start D and end D+3, which produces three rows.
            // A to earlier than from shrinks the window to the single start day.
            DateTime start = from.Date;
            DateTime end = (to.Date < start ? start : to.Date).AddDays(1);

            // Counts issues created and issues closed per day and severity inside the window. An
            // issue both opened and closed in the window appears in both halves. The second SELECT
            // takes its column names from the first.
            const string flow = @"
                SELECT CAST(i.creation_date_utc AS date) AS d, 'opened' AS typ, COALESCE(i.severity, 'unknown') AS sev, COUNT(*) AS c
                FROM dbo.Issues AS i
                LEFT JOIN dbo.PolicyEvaluationResults AS e ON i.evaluationresult_id = e.evaluationresult_id
                WHERE i.creation_date_utc >= @from AND i.creation_date_utc < @to AND " + InstanceFilter + @"
                GROUP BY CAST(i.creation_date_utc AS date), COALESCE(i.severity, 'unknown')
                UNION ALL
                SELECT CAST(i.closed_date_utc AS date), 'closed', COALESCE(i.severity, 'unknown'), COUNT(*)
                FROM dbo.Issues AS i
                LEFT JOIN dbo.PolicyEvaluationResults AS e ON i.evaluationresult_id = e.evaluationresult_id
                WHERE i.closed_date_utc >= @from AND i.closed_date_utc < @to AND " + InstanceFilter + @"
                GROUP BY CAST(i.closed_date_utc AS date), COALESCE(i.severity, 'unknown')";

            // Counts per severity the issues still open at start, meaning created before it and
            // not closed before it. These counts seed the running totals.
            const string baseline = @"
                SELECT COALESCE(i.severity, 'unknown') AS sev, COUNT(*) AS c
                FROM dbo.Issues AS i
                LEFT JOIN dbo.PolicyEvaluationResults AS e ON i.evaluationresult_id = e.evaluationresult_id
                WHERE i.creation_date_utc < @from AND (i.closed_date_utc IS NULL OR i.closed_date_utc >= @from) AND " + InstanceFilter + @"
                GROUP BY COALESCE(i.severity, 'unknown')";

            // Opened and closed counts are keyed by day and severity. Running holds the current
            // open count per severity, and severities collects every severity seen in either
            // query.
            Dictionary<(DateTime Day, string Sev), long> opened = new Dictionary<(DateTime, string), long>();
            Dictionary<(DateTime Day, string Sev), long> closed = new Dictionary<(DateTime, string), long>();
            Dictionary<string, long> running = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> severities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            await using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = flow;
                cmd.CommandTimeout = (int)PerOrgTimeout.TotalSeconds;
                cmd.Parameters.AddWithValue("@from", start);
                cmd.Parameters.AddWithValue("@to", end);
                cmd.Parameters.AddWithValue("@instance", (object)instance ?? DBNull.Value);
                await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                {
                    // The date column comes back as midnight of that day, which matches the loop
                    // days because start is a date.
                    DateTime day = r.GetDateTime(0);
                    string typ = r.GetString(1);
                    string sev = r.GetString(2);
                    long c = Convert.ToInt64(r.GetValue(3));
                    (typ == "closed" ? closed : opened)[(day, sev)] = c;
                    severities.Add(sev);
                }
            }

            await using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = baseline;
                cmd.CommandTimeout = (int)PerOrgTimeout.TotalSeconds;
                cmd.Parameters.AddWithValue("@from", start);
                cmd.Parameters.AddWithValue("@instance", (object)instance ?? DBNull.Value);
                await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                {
                    string sev = r.GetString(0);
                    running[sev] = Convert.ToInt64(r.GetValue(1));
                    severities.Add(sev);
                }
            }

            List<JsonObject> rows = new List<JsonObject>();
            // Every day in the window gets a row, even with no activity. For each severity the
            // running count is adjusted by that day's opened minus closed, so a High baseline of 5
            // followed by 2 opened and 1 closed gives open_high 6.
            for (DateTime day = start; day < end; day = day.AddDays(1))
            {
                long dayOpened = 0;
                long dayClosed = 0;
                foreach (string sev in severities)
                {
                    opened.TryGetValue((day, sev), out long o);
                    closed.TryGetValue((day, sev), out long c);
                    running.TryGetValue(sev, out long cur);
                    running[sev] = cur + o - c;
                    dayOpened += o;
                    dayClosed += c;
                }
                rows.Add(new JsonObject
                {
                    ["time"] = new DateTimeOffset(DateTime.SpecifyKind(day, DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
                    ["opened"] = dayOpened,
                    ["closed"] = dayClosed,
                    ["open_total"] = running.Values.Sum(),
                    ["open_critical"] = Sev(running, "Critical"),
                    ["open_high"] = Sev(running, "High"),
                    ["open_medium"] = Sev(running, "Medium"),
                    ["open_low"] = Sev(running, "Low"),
                    ["open_unknown"] = Sev(running, "unknown")
                });
            }
            return rows;
        }

        /// <summary>
        /// Returns the running count for a severity, looked up ignoring case through the
        /// dictionary's comparer, or 0 when none was seen.
        /// </summary>
        private static long Sev(Dictionary<string, long> running, string severity)
        {
            return running.TryGetValue(severity, out long v) ? v : 0;
        }
    }
}
