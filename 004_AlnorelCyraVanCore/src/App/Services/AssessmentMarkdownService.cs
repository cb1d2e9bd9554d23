/*
 * Holds shared configuration and row-formatting helpers for rendering assessment data as markdown.
 * Static tables supply InfluxQL query templates containing {instance} and {days} tokens, a
 * severity ranking, and configuration rules that judge a setting's string value against a
 * per-instance context. RenderInfluxRowsGeneric turns monitoring rows into a markdown table
 * through MdTable and also returns the same rows as plain dictionaries. The job helpers sort job
 * rows into backup or index-maintenance groups and format them as table cells.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alnorel.CyraVan.Core.Compliance;
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Services
{
    /// <summary>
    /// Renders assessment data from the monitoring store as markdown.
    /// </summary>
    public partial class AssessmentMarkdownService : IAssessmentMarkdownService
    {
        #region State

        #region RunStats (nested class)

        /// <summary>
        /// Counters with no behaviour of their own; each field starts at zero.
        /// </summary>
        private sealed class RunStats
        {
            public int ChartsRendered, ChartsFailed, AiCalls, AiFailures, Findings;
        }

        #endregion

        #region Unnamed (static fields)

        /// <summary>
        /// Null-valued properties are left out of serialized JSON rather than written as null.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        /// <summary>
        /// Lookup ignores case, so "CPU" finds the "cpu" template. The event queries filter on
        /// server_instance_name, while the others filter on sql_instance. Lines inside each
        /// template are separated by \r\n.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> DefaultQueries = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["server-info"] = "SELECT last(\"cpu_count\") AS cpu_count, last(\"server_memory\") AS server_memory\r\nFROM \"sqlserver_server_properties\"\r\nWHERE (\"sql_instance\" = '{instance}')\r\nGROUP BY \"hardware_type\", \"sku\", \"sql_version\", \"sql_version_desc\"",
            ["memory"] = "SELECT mean(\"value\") AS mem FROM \"sqlserver_performance\"\r\nWHERE (\"sql_instance\" = '{instance}' AND \"counter\" = 'Total Server Memory (KB)')\r\nAND time > now() - {days}d GROUP BY time(1h)",
            ["cpu"] = "SELECT mean(\"value\") AS cpu FROM \"sqlserver_performance\"\r\nWHERE (\"counter\" = 'CPU usage %' AND \"sql_instance\" = '{instance}' AND \"instance\" = 'default' AND \"object\" = 'SQLServer:Resource Pool Stats')\r\nAND time > now() - {days}d GROUP BY time(30m) fill(null)",
            ["waits"] = "SELECT SUM(\"wait_time_ms\") AS wait_time_ms FROM (\r\n    SELECT NON_NEGATIVE_DIFFERENCE(LAST(\"wait_time_ms\")) AS \"wait_time_ms\"\r\n    FROM \"sqlserver_waitstats\"\r\n    WHERE (\"sql_instance\" = '{instance}') AND time > now() - {days}d\r\n    GROUP BY time(6h), \"wait_type\", \"wait_category\" fill(none)\r\n) GROUP BY \"wait_category\"",
            ["latency-reads"] = "SELECT sum(\"read_latency_ms\") / sum(\"reads\") AS lat FROM \"sqlserver_database_io_nc\"\r\nWHERE (\"sql_instance\" = '{instance}') AND time > now() - {days}d\r\nGROUP BY \"volume_mount_point\", \"file_type\"",
            ["latency-writes"] = "SELECT sum(\"write_latency_ms\") / sum(\"writes\") AS lat FROM \"sqlserver_database_io_nc\"\r\nWHERE (\"sql_instance\" = '{instance}') AND time > now() - {days}d\r\nGROUP BY \"volume_mount_point\", \"file_type\"",
            ["throughput"] = "SELECT sum(\"read_bytes\") AS rb, sum(\"write_bytes\") AS wb FROM \"sqlserver_database_io_nc\"\r\nWHERE (\"sql_instance\" = '{instance}') AND time > now() - {days}d\r\nGROUP BY \"volume_mount_point\", \"file_type\"",
            ["events-errors"] = "SELECT count(\"event_sequence\") AS events FROM \"sqlserver_events_errors\"\r\nWHERE (\"server_instance_name\" = '{instance}') AND time > now() - {days}d\r\nGROUP BY \"database_name\"",
            ["events-blocking"] = "SELECT count(\"event_sequence\") AS events, sum(\"duration\") / 1000000 AS total_duration_s FROM \"sqlserver_events_blocking\"\r\nWHERE (\"server_instance_name\" = '{instance}') AND time > now() - {days}d\r\nGROUP BY \"database_name\"",
            ["events-deadlocks"] = "SELECT count(\"xml_report\") AS events FROM \"sqlserver_events_deadlocks\"\r\nWHERE (\"server_instance_name\" = '{instance}') AND time > now() - {days}d\r\nGROUP BY \"database_name\"",
            ["events-timeouts"] = "SELECT count(\"event_sequence\") AS events, sum(\"duration\") / 1000000 AS total_duration_s FROM \"sqlserver_events_timeouts\"\r\nWHERE (\"server_instance_name\" = '{instance}') AND time > now() - {days}d\r\nGROUP BY \"database_name\""
        };

        /// <summary>
        /// Ranked from most to least severe.
        /// </summary>
        private static readonly string[] SeverityOrder = ["Critical", "High", "Medium", "Low"];

        /// <summary>
        /// Each rule takes an option's value as text plus the instance context, and returns whether
        /// to flag it and the text of the expected value. Option names match regardless of case,
        /// and most values are compared as exact strings, so "1.0" is not treated as "1".
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Func<string, InstanceConfigContext, (bool flagged, string expected)>> ConfigRules = new System.Collections.Generic.Dictionary<string, System.Func<string, InstanceConfigContext, (bool, string)>>(System.StringComparer.OrdinalIgnoreCase)
        {
            // Flagged only when the value equals 2147483647, which is Int32.MaxValue.
            ["max server memory (MB)"] = (v, c) => (v == "2147483647", "capped, leaving 4-8 GB to the OS"),
            ["cost threshold for parallelism"] = (v, c) => (ToLong(v) < 25, "25-50"),
            ["max degree of parallelism"] = (v, c) =>
            {
                // Parsed as a number so it can be compared with the per-NUMA core count.
                long n = ToLong(v);
                // Never flagged when CoresPerNuma is zero. With CoresPerNuma 8, a value of 0 or 12
                // gives (true, "8") and a value of 4 gives (false, null).
                return c.CoresPerNuma > 0 && (n == 0 || n > c.CoresPerNuma) ? (true, c.CoresPerNuma.ToString()) : (false, null);
            },
            ["optimize for ad hoc workloads"] = (v, c) => (v == "0", "1"),
            ["backup compression default"] = (v, c) => (v == "0", "1"),
            ["remote admin connections"] = (v, c) => (v == "0", "1 (DAC reachable remotely)"),
            ["xp_cmdshell"] = (v, c) => (v == "1", "0"),
            ["clr enabled"] = (v, c) => (v == "1", "0 unless required (verify 'clr strict security')"),
            ["priority boost"] = (v, c) => (v == "1", "0"),
            ["lightweight pooling"] = (v, c) => (v == "1", "0"),
            ["Ad Hoc Distributed Queries"] = (v, c) => (v == "1", "0")
        };

        #endregion

        #region InstanceContext (nested class)

        /// <summary>
        /// Mutable state for one instance. The lists, NarrativeRequests and Charts are created
        /// empty. Tables, Issues, Yaml, Organization and the strings start null until assigned.
        /// </summary>
        private sealed class InstanceContext
        {
            public string OrgName;
            public string UserName;
            public string Instance;
            public List<string> Findings = new();
            public List<string> HealthyAreas = new();
            public System.Collections.Generic.Dictionary<string, List<Dictionary<string, object>>> Tables;
            public List<Dictionary<string, object>> Issues;
            public int? EngineEdition;
            /// <summary>
            /// Seven slots, all null until filled.
            /// </summary>
            public string[] ExecRow = new string[7];
            /// <summary>
            /// Each entry pairs a prompt with a suggestion under a single key.
            /// </summary>
            public System.Collections.Generic.Dictionary<string, (string prompt, string suggestion)> NarrativeRequests = new();
            /// <summary>
            /// Chart keys match regardless of case.
            /// </summary>
            public System.Collections.Generic.Dictionary<string, List<string>> Charts = new(System.StringComparer.OrdinalIgnoreCase);
            public AssessmentConfigYaml Yaml;
            public Organization Organization;
            public string WorkDir;
        }

        #endregion

        #region InstanceConfigContext

        /// <summary>
        /// The context passed to every ConfigRules entry. A CoresPerNuma of zero turns off the
        /// parallelism check.
        /// </summary>
        private sealed class InstanceConfigContext
        {
            public long CoresPerNuma;
        }

        #endregion

        #endregion

        #region Methods

        #region RenderInfluxRowsGeneric

        /// <summary>
        /// Returns the markdown, the top rows as raw string dictionaries, and the total row count
        /// before truncation to top.
        /// </summary>
        private static (string, object, int) RenderInfluxRowsGeneric(List<ComplianceObject> rows, int top)
        {
            // With no rows, the markdown is a placeholder sentence, the data is null and the count
            // is 0.
            if (rows.Count == 0)
                return ("_No events in the monitoring window (or data source empty)._", null, 0);

            // Columns are the union of keys across all rows in first-seen order, excluding time
            // and capped at eight.
            List<string> columns = rows
                .SelectMany(r => r.Values.Keys)
                .Distinct()
                .Where(c => c != "time")
                .Take(8)
                .ToList();

            // The sort column is the first one where any row's value converts to a nonzero double.
            // If none qualifies, rows keep their input order.
            string numericCol = columns.FirstOrDefault(c => rows.Any(r => ToDouble(InfluxVal(r, c)) != 0d));

            List<ComplianceObject> ordered = numericCol != null
                ? rows.OrderByDescending(r => ToDouble(InfluxVal(r, numericCol))).ToList()
                : rows;

            // Only the first top rows are kept; a top of zero or less produces a header with no
            // body.
            List<string[]> cells = ordered
                .Take(top)
                .Select(r => columns.Select(c =>
                {
                    string raw = InfluxVal(r, c);
                    // Only values that parse and contain a '.' are reformatted. For example,
                    // "12.3456" becomes "12.35" and "12.0" becomes "12", while "42" and
                    // non-numeric text are passed through unchanged.
                    if (!double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out double value) || !raw.Contains('.'))
                        return raw;
                    return value.ToString("0.##", CultureInfo.InvariantCulture);
                }).ToArray())
                .ToList();

            // Holds the unformatted values for the same rows in the same order, so each table line
            // has a matching data entry.
            List<Dictionary<string, string>> data = ordered
                .Take(top)
                .Select(r => columns.ToDictionary(c => c, c => InfluxVal(r, c)))
                .ToList();

            // rows.Count gives the full total, not the number of rows shown.
            return (MdTable(columns.ToArray(), cells), data, rows.Count);
        }

        #endregion

        #region MdTable

        private static string MdTable(string[] headers, List<string[]> rows)
        {
            // Pipes are escaped so they do not split cells, carriage returns and newlines become
            // spaces so a cell stays on one line, and null becomes an empty string.
            static string Esc(string m) => (m ?? "").Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");

            var b = new StringBuilder();
            b.AppendLine("| " + string.Join(" | ", headers.Select(Esc)) + " |");
            // The separator row has one "---" per header, which markdown needs to recognise a
            // table.
            b.AppendLine("| " + string.Join(" | ", headers.Select(_ => "---")) + " |");
            foreach (string[] row in rows)
            {
                // A row shorter than the headers is padded with empty cells; for example, two
                // cells under four headers gain two blanks.
                string[] padded = row.Length == headers.Length
                    ? row
                    : row.Concat(Enumerable.Repeat("", headers.Length - row.Length)).ToArray();
                b.AppendLine("| " + string.Join(" | ", padded.Select(Esc)) + " |");
            }
            // Removes the final line break so callers control spacing.
            return b.ToString().TrimEnd();
        }

        #endregion

        #region Row helpers

        /// <summary>
        /// Builds a key from the two tags that the latency and throughput queries group by. For
        /// example, a mount point "E:\" and file type "ROWS" give "E:\|ROWS".
        /// </summary>
        internal static string VolumeFileKey(ComplianceObject r)
        {
            return InfluxTag(r, "volume_mount_point") + "|" + InfluxTag(r, "file_type");
        }

        internal static bool IsBackupJob(Dictionary<string, object> j)
        {
            // Matches "backup" in any case anywhere in the job name joined with its category.
            return (Str(j, "job_name") + Str(j, "category_name")).Contains("backup", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsIndexMaintenanceJob(Dictionary<string, object> j)
        {
            // The "index" test checks the name and description together, while "optimi" and
            // "maint" are checked against the name only.
            return (Str(j, "job_name") + Str(j, "job_description")).Contains("index", StringComparison.OrdinalIgnoreCase)
                || Str(j, "job_name").Contains("optimi", StringComparison.OrdinalIgnoreCase)
                || Str(j, "job_name").Contains("maint", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Five cells: name, category, job enabled, schedule enabled and next run. A flag is shown
        /// as Yes only when its value is exactly "1"; any other or missing value shows a bold No.
        /// </summary>
        internal static string[] JobRow(Dictionary<string, object> j)
        {
            return
            [
                Str(j, "job_name"),
                Str(j, "category_name"),
                Str(j, "job_enabled") == "1" ? "Yes" : "**No**",
                Str(j, "sched_enabled") == "1" ? "Yes" : "**No**",
                Str(j, "next_run_datetime")
            ];
        }

        #endregion

        #endregion
    }
}
