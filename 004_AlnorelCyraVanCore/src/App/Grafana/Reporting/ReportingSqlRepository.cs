/*
 * Runs a caller-supplied SQL text on every organization's database at the same time and joins all
 * result rows into one JSON array string. FanOutAsync starts one RunOrgAsync per organization and
 * waits for all of them. Each RunOrgAsync call opens its own connection under a 20 s linked
 * timeout and reads every column of each row through ToJson. It then adds "organization" and
 * "orgId" to the row. An organization that has no connection info, times out or throws gives null
 * and is skipped in the merge.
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
    /// Runs one SQL text against the database of every given organization in parallel and merges
    /// the rows into one JSON array, each row tagged with its organization.
    /// </summary>
    internal sealed class ReportingSqlRepository : IReportingSqlRepository
    {
        /// <summary>
        /// Bounds the open, the execution and the reading of one organization through the linked
        /// token, and sets the command timeout to 20 s.
        /// </summary>
        private static readonly TimeSpan PerOrgTimeout = TimeSpan.FromSeconds(20);

        private readonly ILogger<ReportingSqlRepository> _logger;

        public ReportingSqlRepository(ILogger<ReportingSqlRepository> logger)
        {
            _logger = logger;
        }

        public async Task<string> FanOutAsync(IReadOnlyList<Organization> organizations, string sql, CancellationToken cancellationToken = default)
        {
            // A null list is treated as empty, so the result is then "[]".
            IReadOnlyList<Organization> orgs = organizations ?? Array.Empty<Organization>();
            Stopwatch sw = Stopwatch.StartNew();
            // A failing or slow organization gives null and adds no rows; the others still come back.
            List<JsonObject>[] perOrg = await Task.WhenAll(orgs.Select(o => RunOrgAsync(o, sql, cancellationToken)));
            sw.Stop();
            // The time logged is the wall time of the whole parallel batch, roughly that of the
            // slowest organization.
            _logger.LogInformation("Multi-org sql: {Count} orgs in parallel, total {Ms} ms", orgs.Count, sw.ElapsedMilliseconds);

            JsonArray array = new JsonArray();
            foreach (List<JsonObject> rows in perOrg)
            {
                if (rows == null) continue;
                foreach (JsonObject row in rows) array.Add(row);
            }
            // The merged rows are returned as one compact JSON text.
            return array.ToJsonString();
        }

        /// <summary>
        /// Turns one value read from SQL Server into a JSON node: null and DBNull give null, numbers
        /// and booleans stay numbers and booleans, binary becomes base64 text, and everything else
        /// (dates, Guids, text) is written as its JSON text form.
        /// </summary>
        public static JsonNode? ToJson(object value)
        {
            // null and DBNull are checked first. byte[] is handled before the default case, which
            // would otherwise produce the type name instead of the data.
            switch (value)
            {
                case null:
                case DBNull:
                    return null;
                case string s: return JsonValue.Create(s);
                case bool b: return JsonValue.Create(b);
                case byte n: return JsonValue.Create(n);
                case short n: return JsonValue.Create(n);
                case int n: return JsonValue.Create(n);
                case long n: return JsonValue.Create(n);
                case float n: return JsonValue.Create(n);
                case double n: return JsonValue.Create(n);
                case decimal n: return JsonValue.Create(n);
                case DateTime d: return JsonValue.Create(d);
                case DateTimeOffset d: return JsonValue.Create(d);
                case Guid g: return JsonValue.Create(g);
                // For example, the bytes 01 02 03 become "AQID".
                case byte[] bytes: return JsonValue.Create(Convert.ToBase64String(bytes));
                // Any other type, such as TimeSpan, is formatted with the invariant culture, so
                // the text does not change with the server's locale.
                default: return JsonValue.Create(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        private async Task<List<JsonObject>> RunOrgAsync(Organization org, string sql, CancellationToken ct)
        {
            // Organizations without connection info are skipped quietly.
            if (org?.SqlConnectionInfo == null) return null;
            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(PerOrgTimeout);
            try
            {
                await using SqlConnection conn = new SqlConnection(org.SqlConnectionInfo.ConnectionString);
                // Opened explicitly, because SqlCommand does not open its connection itself.
                await conn.OpenAsync(timeoutCts.Token);
                await using SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.CommandTimeout = (int)PerOrgTimeout.TotalSeconds;

                await using SqlDataReader reader = await cmd.ExecuteReaderAsync(timeoutCts.Token);
                // Column names are read once per result set. When two columns share a name, the
                // later column's value overwrites the earlier one in the row.
                string[] names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                List<JsonObject> rows = new List<JsonObject>();
                while (await reader.ReadAsync(timeoutCts.Token))
                {
                    JsonObject row = new JsonObject();
                    for (int i = 0; i < names.Length; i++)
                        row[names[i]] = ToJson(reader.GetValue(i));
                    // Set after the query's own columns, so these two keys win over any query
                    // column of the same name.
                    row["organization"] = org.Name;
                    row["orgId"] = org.Id;
                    rows.Add(row);
                }
                return rows;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The timer fired while the caller's token was still live.
                _logger.LogWarning("Multi-org sql: org {Org} timed out after {Timeout}s", org?.Name, PerOrgTimeout.TotalSeconds);
                return null;
            }
            catch (Exception ex)
            {
                // Any other exception is logged here and gives null. This includes a cancellation
                // from the caller's token, which the filter above lets through.
                _logger.LogWarning(ex, "Multi-org sql: query failed for org {Org}", org?.Name);
                return null;
            }
        }
    }
}
