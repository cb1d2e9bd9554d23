/*
 * Helpers the assessment run calls: invariant-culture reading of row cells, dated output paths
 * under one configured root, the instance cap, merging of issues by masked title and severity,
 * paced Influx name lookups, and the executive HTML with its PDF wrapper page. Cell readers fall
 * back to an empty string or zero instead of throwing on missing or bad data.
 * ResolveInfluxParallelism sets the delay that LoadBatchSizeResolvedNamesAsync waits after each
 * lookup, and ResetInfluxCounters zeroes the counters that lookup moves, so both belong before a
 * batch starts. GroupAndDedupeIssues produces the Text, Severity, Count and Servers keys that
 * RenderHtmlReport reads.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Alnorel.CyraVan.Core.Compliance;

namespace Alnorel.CyraVan.Core.App.Services
{
    /// <summary>
    /// Helpers of the assessment run in AssessmentMarkdownService.Core.cs: settings, output paths,
    /// issue grouping, Influx pacing and the HTML report.
    /// </summary>
    public partial class AssessmentMarkdownService
    {
        private AssessmentMode _mode = AssessmentMode.Standard;
        // Per-instance query snapshots keyed "{instance}:{query}"; null when none were taken.
        private Dictionary<string, List<Dictionary<string, object>>>? _instanceDbSnapshot;

        private int ConciseModeInstanceThreshold =>
            _configuration.GetValue<int?>("QPilotAssessment:ConciseModeInstanceThreshold") ?? DefaultConciseModeInstanceThreshold;

        /// <summary>
        /// An unset folder means the system temp folder; the work folder and every output file sit
        /// under it.
        /// </summary>
        private string OutputRoot => _configuration["QPilotAssessment:OutputFolder"] ?? Path.GetTempPath();

        // ------------------------------------------------------------ row values
        internal static string Str(Dictionary<string, object>? row, string key)
            => row != null && row.TryGetValue(key, out object? v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "" : "";

        /// <summary>
        /// Null, empty or unparsable text gives 0 instead of throwing. NumberStyles.Any accepts
        /// thousands separators and a sign in the invariant culture, so "1,234.5" gives 1234.5.
        /// </summary>
        private static double ToDouble(string? value)
            => double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? d : 0d;

        /// <summary>
        /// Tries a plain integer first, then falls back to the double parse and truncates toward
        /// zero: "42" gives 42, "42.9" gives 42 through the cast, and "abc" gives 0.
        /// </summary>
        private static long ToLong(string? value)
            => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n : (long)ToDouble(value);

        /// <summary>
        /// Same rules as Str, applied to a compliance object's Values: a null row, null Values, a
        /// missing column or a null value all give an empty string.
        /// </summary>
        private static string InfluxVal(ComplianceObject? row, string column)
            => row?.Values != null && row.Values.TryGetValue(column, out object? v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "" : "";

        // Tags of an Influx row are held among its values.
        private static string InfluxTag(ComplianceObject? row, string tag) => InfluxVal(row, tag);

        /// <summary>
        /// Only the first character changes, so "north team" becomes "North team"; null or empty
        /// comes back unchanged.
        /// </summary>
        private static string Capitalize(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

        // ------------------------------------------------------------ references and paths
        private Task<string> LoadLogoReferenceAsync()
        {
            // The default path is relative to the process working folder; when the file is absent,
            // the result is an empty reference rather than an error.
            string logoPath = _configuration["QPilotAssessment:LogoPath"] ?? "wwwroot/img/alnorel_path.svg";
            return Task.FromResult(File.Exists(logoPath) ? logoPath : "");
        }

        /// <summary>Working folder whose img/ holds the images the PDF inlines.</summary>
        private Task<string> LoadPlainReferencesAsync()
        {
            string workDir = Path.Combine(OutputRoot, "work");
            Directory.CreateDirectory(Path.Combine(workDir, "img"));
            return Task.FromResult(workDir);
        }

        /// <summary>
        /// Builds OutputRoot/Assessment_{org}{_name}_{today as yyyyMMdd}.{ext}. Invalid file-name
        /// characters and spaces become underscores, and the name segment is dropped when the
        /// display name is blank. For example, org "North Co" and name " Ann Lee " give
        /// Assessment_North_Co_Ann_Lee_ followed by the date. The md, html and pdf outputs share
        /// this stem, so a second run on the same day with the same names gets the same paths.
        /// </summary>
        private string OutputPath(string orgName, string displayName, string extension)
        {
            static string Safe(string s) => string.Concat(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c));
            string who = string.IsNullOrWhiteSpace(displayName) ? "" : "_" + Safe(displayName.Trim());
            return Path.Combine(OutputRoot, $"Assessment_{Safe(orgName)}{who}_{DateTime.Today:yyyyMMdd}.{extension}");
        }

        private string BuildMarkdownOutputPath(string orgName, string displayName) => OutputPath(orgName, displayName, "md");
        private string BuildHtmlOutputPath(string orgName, string displayName) => OutputPath(orgName, displayName, "html");
        private string BuildOutputPath(string orgName, string displayName) => OutputPath(orgName, displayName, "pdf");

        // ------------------------------------------------------------ budget and timing
        /// <summary>
        /// How many instances the report covers: all of them, or at most QPilotAssessment:MaxInstances
        /// when that is set above zero. 0 when that cap falls below QPilotAssessment:MinInstances.
        /// </summary>
        private int ResolveInstanceBudgetLimit(int instanceCount, bool? forceConcise)
        {
            int max = _configuration.GetValue<int?>("QPilotAssessment:MaxInstances") ?? 0;
            int min = _configuration.GetValue<int?>("QPilotAssessment:MinInstances") ?? 1;
            // With 12 instances and MaxInstances 5 the result is 5; with MaxInstances unset, all
            // 12 are kept. With MaxInstances 2 and MinInstances 3 the cap falls below the minimum
            // and 0 comes back, as it also does for 0 instances under the default minimum of 1.
            int limit = max > 0 ? Math.Min(instanceCount, max) : instanceCount;
            return limit < min ? 0 : limit;
        }

        // The Standard and Executive paths are deterministic and hold no model context.
        private void EnsureLlamaContextReady(int hardTimeoutSeconds)
            => _logger.LogDebug("Assessment: no AI context needed (timeout {Seconds}s unused)", hardTimeoutSeconds);

        private void LogTiming(string stage, long elapsedMs)
            => _logger.LogInformation("Assessment timing: {Stage} {Ms}ms", stage, elapsedMs);

        /// <summary>"HOST:INST/database" becomes "HOST:INST"; each instance is kept once.</summary>
        private static IEnumerable<string> StripDatabaseSuffix(IEnumerable<string> names)
            => names.Select(n => n.Contains('/') ? n[..n.IndexOf('/')] : n).Distinct(StringComparer.OrdinalIgnoreCase);

        private void ClearPerInstanceSnapshots() => _instanceDbSnapshot = null;

        // ------------------------------------------------------------ issues
        private static int SeverityRank(string severity)
        {
            // Finds the severity's case-insensitive position in SeverityOrder. A severity not
            // listed gets the length of the array, so unknown or empty severities sort after every
            // listed one.
            int i = Array.FindIndex(SeverityOrder, s => s.Equals(severity, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? SeverityOrder.Length : i;
        }

        /// <summary>
        /// One entry per issue title (numbers and quoted names masked) and severity, with the text
        /// under "Text", the number of open issues under "Count" and their servers under "Servers";
        /// most severe first, then the most frequent.
        /// </summary>
        private static List<Dictionary<string, object>> GroupAndDedupeIssues(List<Dictionary<string, object>> issues)
        {
            // Groups on the masked title and the lower-cased severity, so the same finding on two
            // servers merges, while one title at two severities stays as two entries. Groups are
            // sorted by SeverityRank, then by Count descending; OrderBy is stable, so ties keep
            // their first-seen order.
            return issues
                .GroupBy(i => (NormalizeFinding(Str(i, "title")), Str(i, "severity").ToLowerInvariant()))
                .Select(g =>
                {
                    Dictionary<string, object> first = g.First();
                    Dictionary<string, object> row = new(StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, object> kv in first) row[kv.Key] = kv.Value;
                    row["Text"] = Str(first, "title");
                    row["Severity"] = Str(first, "severity");
                    // Count includes every issue in the group. Servers drops empty names and keeps
                    // repeats once, case-insensitively, so issues on SQL1, sql1 and SQL2 give
                    // Count 3 and Servers "SQL1, SQL2".
                    row["Count"] = g.Count();
                    row["Servers"] = string.Join(", ", g.Select(i => Str(i, "server_name")).Where(s => s != "").Distinct(StringComparer.OrdinalIgnoreCase));
                    return row;
                })
                .OrderBy(r => SeverityRank(Str(r, "Severity")))
                .ThenByDescending(r => (int)r["Count"])
                .ToList();
        }

        // ------------------------------------------------------------ Influx pacing
        private void ResetInfluxCounters()
        {
            // Interlocked keeps each reset atomic against lookups that may still be finishing on
            // other threads.
            Interlocked.Exchange(ref _influxInFlight, 0);
            Interlocked.Exchange(ref _influxStarted, 0);
            Interlocked.Exchange(ref _influxCompleted, 0);
        }

        private int ResolveInfluxParallelism()
        {
            // Also stores the inter-query delay as a side effect, clamping negatives to 0.
            // Parallelism is clamped to at least 1, so a zero or negative setting cannot yield a
            // gate no lookup can enter.
            _interQueryDelayMs = Math.Max(0, _configuration.GetValue<int?>("QPilotAssessment:InterQueryDelayMs") ?? DefaultInterQueryDelayMs);
            return Math.Max(1, _configuration.GetValue<int?>("QPilotAssessment:MaxParallelInfluxQueries") ?? DefaultMaxParallelInfluxQueries);
        }

        /// <summary>
        /// Loads the names for the current ControlInstance through the Influx gate into target; a
        /// failed load is logged and leaves no entry.
        /// </summary>
        private async Task LoadBatchSizeResolvedNamesAsync(Func<string, Task<List<string>>> loader,
            ConcurrentDictionary<string, List<string>> target, CancellationToken ct)
        {
            // The instance and the gate are read before waiting, so the result is stored under the
            // instance current at call time, and the release goes to the same semaphore that was
            // entered.
            string instance = _data.ControlInstance;
            SemaphoreSlim gate = _influxQueryGate;
            await gate.WaitAsync(ct);
            Interlocked.Increment(ref _influxStarted);
            Interlocked.Increment(ref _influxInFlight);
            try
            {
                target[instance] = await loader(instance);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed so one instance's failure does not stop
                // the batch; cancellation raised inside the loader is swallowed the same way, and
                // no entry is written.
                _logger.LogWarning(ex, "Assessment: influx names failed for {Instance}", instance);
            }
            finally
            {
                // Runs whether the loader succeeded or threw, so the counters stay balanced and a
                // failure cannot keep a slot and stall other lookups.
                Interlocked.Decrement(ref _influxInFlight);
                Interlocked.Increment(ref _influxCompleted);
                gate.Release();
            }
            // The delay comes after the gate is released, so it spaces this caller's next query
            // without holding a slot; a cancelled token makes it throw out of the method.
            if (_interQueryDelayMs > 0) await Task.Delay(_interQueryDelayMs, ct);
        }

        // ------------------------------------------------------------ HTML
        /// <summary>
        /// The executive report: KPI tiles, issues by category and by severity, the open issues,
        /// then one block per instance with its specification and findings.
        /// </summary>
        private string RenderHtmlReport(string orgName, string? userName, DateTime today, IReadOnlyList<string> instances,
            List<string[]> execRows, List<string> allFindings, List<Dictionary<string, object>> issues,
            Dictionary<string, List<Dictionary<string, object>>> tables,
            List<(string Name, string[] Ex, List<string> F)> perInstanceData)
        {
            static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
            int CountSev(string sev) => issues.Count(i => Str(i, "Severity").Equals(sev, StringComparison.OrdinalIgnoreCase));

            StringBuilder sb = new("<div class=\"exec-report\">");
            // The open-issues tile and the charts count entries of issues, one per merged title
            // and severity, not the sum of their Count values.
            sb.Append(KpiTiles(new List<(string, string, string)>
            {
                (instances.Count.ToString(), "Instances", "#156082"),
                (issues.Count.ToString(), "Open issues", "#0f4761"),
                (CountSev("Critical").ToString(), "Critical", SeverityColor("Critical")),
                (CountSev("High").ToString(), "High", SeverityColor("High")),
            }));
            List<(string Name, int Count, string Color)> categories = issues
                .GroupBy(i => CategorizeFinding(Str(i, "Text")))
                .OrderBy(g => CategoryRank(g.Key))
                .Select(g => (g.Key, g.Count(), CategoryColor(g.Key)))
                .ToList();
            sb.Append("<div class=\"chart-row\">")
              .Append(SvgDonutCard("Open issues by category", categories, issues.Count))
              .Append(SvgBarsCard("Open issues by severity", SeverityOrder.Select(s => (s, CountSev(s), SeverityColor(s))).ToList()))
              .Append("</div>");

            if (issues.Count > 0)
            {
                sb.Append("<h2>Open issues</h2><table><tr><th>Severity</th><th>Category</th><th>Issue</th><th>Servers</th><th>Count</th></tr>");
                foreach (Dictionary<string, object> i in issues)
                    sb.Append($"<tr><td style=\"color:{SeverityColor(Str(i, "Severity"))}\">{E(Str(i, "Severity"))}</td><td>{E(CategorizeFinding(Str(i, "Text")))}</td>" +
                              $"<td>{E(Str(i, "Text"))}</td><td>{E(Str(i, "Servers"))}</td><td>{E(Str(i, "Count"))}</td></tr>");
                sb.Append("</table>");
            }

            // The spec index is keyed case-insensitively, with backslashes in instance names
            // turned into colons; an instance with no spec row gets no spec line.
            Dictionary<string, string[]> spec = InstanceExecutiveSummaryService.BuildInstanceSpecIndex(tables);
            sb.Append("<h2>Instances</h2>");
            foreach (string instance in instances)
            {
                // Tagged findings for this instance come first, with their tag removed by
                // SplitFinding, followed by the instance's per-instance findings; all matching is
                // case-insensitive.
                List<string> findings = allFindings.Where(f => string.Equals(SplitFinding(f).Instance, instance, StringComparison.OrdinalIgnoreCase))
                    .Select(f => SplitFinding(f).Text)
                    .Concat(perInstanceData.Where(p => string.Equals(p.Name, instance, StringComparison.OrdinalIgnoreCase)).SelectMany(p => p.F))
                    .ToList();
                // An entry counts for the instance when any name in its comma-joined Servers list,
                // with backslashes turned into colons, equals the instance; for example, Servers
                // "HOST\INST, OTHER" counts for "HOST:INST".
                int instanceIssues = issues.Count(i => Str(i, "Servers").Split(", ").Any(s => s.Replace("\\", ":").Equals(instance, StringComparison.OrdinalIgnoreCase)));
                sb.Append($"<div class=\"inst\"><h3>{E(instance)}</h3>");
                if (spec.TryGetValue(instance, out string[]? row)) sb.Append($"<div class=\"muted\">{InstanceSpecLine(row)}</div>");
                sb.Append($"<p>{instanceIssues} open issue{(instanceIssues == 1 ? "" : "s")}.</p>");
                if (findings.Count > 0) sb.Append("<ul>").Append(string.Concat(findings.Select(f => $"<li>{E(f)}</li>"))).Append("</ul>");
                sb.Append("</div>");
            }
            // When no user name is given, the footer shows a fixed name; the date is printed as
            // yyyy-MM-dd, and this line closes the report's outer div.
            sb.Append($"<p class=\"muted\">{E(Capitalize(orgName))} · {E(userName ?? "ALNOREL")} · {today:yyyy-MM-dd}</p></div>");
            return sb.ToString();
        }

        /// <summary>The page printed to PDF: the report stylesheet around the body.</summary>
        private static string BuildPdfHtml(string documentSubtitle, string bodyHtml)
        {
            // Braces in the CSS are doubled because this is an interpolated verbatim string. Only
            // the title is encoded here; bodyHtml goes in as given, so callers must pass markup
            // whose text is already encoded, as RenderHtmlReport does through E.
            return $@"<!DOCTYPE html><html><head><meta charset=""utf-8""/><title>{WebUtility.HtmlEncode(documentSubtitle)}</title><style>
body {{ font-family:'Aptos','Calibri','Carlito','Segoe UI',Arial,sans-serif; font-size:11px; color:#222; }}
h1, h2, h3 {{ color:#0f4761; }}
table {{ border-collapse:collapse; width:100%; margin:8px 0; }} th, td {{ border:1px solid #ccd3d8; padding:3px 6px; text-align:left; }} th {{ background:#eef1f3; }}
.kpi-row, .chart-row {{ display:flex; gap:10px; flex-wrap:wrap; margin:8px 0; }}
.kpi {{ border:1px solid #ccd3d8; border-radius:4px; padding:6px 12px; min-width:90px; }} .kpi-val {{ font-size:20px; font-weight:bold; }} .kpi-lbl {{ color:#666; }}
.chart-card {{ border:1px solid #ccd3d8; border-radius:4px; padding:6px; }} .chart-title {{ font-weight:bold; margin-bottom:4px; }}
.legend .sw {{ display:inline-block; width:9px; height:9px; margin-right:4px; }} .muted {{ color:#777; }}
</style></head><body>{bodyHtml}</body></html>";
        }
    }
}
