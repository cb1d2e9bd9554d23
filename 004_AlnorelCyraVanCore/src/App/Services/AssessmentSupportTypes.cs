using System.Collections.Concurrent;

namespace Alnorel.CyraVan.Core.App.Services
{
    /// <summary>
    /// The two outputs of the assessment: the technical PDF, or the executive HTML summary.
    /// </summary>
    public enum AssessmentMode
    {
        Standard,
        Executive
    }

    /// <summary>
    /// Run-wide assessment state read by the data layer: the concise flag of the current run and,
    /// per instance, the databases seen for each maintenance area in the monitoring store.
    /// </summary>
    public static class AssessmentDataService
    {
        public static bool ForceConciseMode { get; set; }
        public static ConcurrentDictionary<string, List<string>> InfluxMaintananceCheckNames { get; } = new(StringComparer.OrdinalIgnoreCase);
        public static ConcurrentDictionary<string, List<string>> InfluxMaintananceBackupNames { get; } = new(StringComparer.OrdinalIgnoreCase);
        public static ConcurrentDictionary<string, List<string>> InfluxMaintananceAgentJobNames { get; } = new(StringComparer.OrdinalIgnoreCase);
        public static ConcurrentDictionary<string, List<string>> InfluxMaintananceLogNames { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Short summary of one instance for the executive report.
    /// </summary>
    public sealed class InstanceBrief
    {
        public List<string> Facts { get; set; } = new();
        public List<string> Confirmed { get; set; } = new();
        public List<(int Severity, string Text)> Items { get; set; } = new();
        public List<string> Hardware { get; set; } = new();
    }

    /// <summary>
    /// Reads an instance's overview row: its cells in column order, and its findings.
    /// </summary>
    public static class InstanceSummaryExtractor
    {
        public static string[] Extract(Dictionary<string, object>? row)
            => row == null ? Array.Empty<string>() : row.Values.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "").ToArray();

        /// <summary>
        /// The first <paramref name="count"/> findings held in the row's "finding" columns, one per
        /// line.
        /// </summary>
        public static List<string> TopFindings(Dictionary<string, object>? row, int count)
            => row == null ? new List<string>() : row
                .Where(kv => kv.Key.Contains("finding", StringComparison.OrdinalIgnoreCase))
                .SelectMany(kv => (kv.Value?.ToString() ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Take(count).ToList();
    }

    /// <summary>
    /// Evidence text of a finding without its "[instance]" tag.
    /// </summary>
    public static class IssueEvidenceIndex
    {
        public static string ExtractRaw(string finding)
        {
            string s = (finding ?? "").Trim();
            int close = s.StartsWith('[') ? s.IndexOf(']') : -1;
            return (close > 0 ? s[(close + 1)..] : s).Trim();
        }
    }

    /// <summary>
    /// Per-instance specification rows from the compliance tables, in the order
    /// [instance, platform, product, CPUs, SQL version, databases].
    /// </summary>
    public static class InstanceExecutiveSummaryService
    {
        public static Dictionary<string, string[]> BuildInstanceSpecIndex(Dictionary<string, List<Dictionary<string, object>>> tables)
        {
            static string Inst(Dictionary<string, object> r) => AssessmentMarkdownService.Str(r, "sql_instance").Replace("\\", ":");
            List<Dictionary<string, object>> Table(string name) => tables.TryGetValue(name, out var rows) && rows != null ? rows : new();

            Dictionary<string, string[]> index = new(StringComparer.OrdinalIgnoreCase);
            foreach (string instance in new[] { "qServerProperties", "qHostInfo", "qDatabaseInfo" }
                         .SelectMany(t => Table(t).Select(Inst)).Where(i => i != "").Distinct(StringComparer.OrdinalIgnoreCase))
            {
                Dictionary<string, object>? props = Table("qServerProperties").FirstOrDefault(r => Inst(r).Equals(instance, StringComparison.OrdinalIgnoreCase));
                Dictionary<string, object>? host = Table("qHostInfo").FirstOrDefault(r => Inst(r).Equals(instance, StringComparison.OrdinalIgnoreCase));
                int dbs = Table("qDatabaseInfo").Count(r => Inst(r).Equals(instance, StringComparison.OrdinalIgnoreCase));
                index[instance] = new[]
                {
                    instance,
                    AssessmentMarkdownService.Str(host, "host_platform"),
                    AssessmentMarkdownService.Str(props, "edition"),
                    AssessmentMarkdownService.Str(props, "cpu_count"),
                    AssessmentMarkdownService.Str(props, "product_version"),
                    dbs > 0 ? dbs.ToString() : ""
                };
            }
            return index;
        }
    }
}
