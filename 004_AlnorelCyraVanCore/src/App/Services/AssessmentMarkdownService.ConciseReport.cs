/*
 * Builds the concise multi-instance assessment report by appending Markdown mixed with inline HTML
 * and SVG cards to the caller's StringBuilder. AppendConciseReportAsync first tallies issues by
 * severity and findings by category and by instance. It then writes, in order, a title with KPI
 * tiles, an executive summary awaited from NarrativeAsync, charts, findings grouped by category,
 * an instance table and one card per instance. The tables, issues, findings and rows all come
 * precomputed from the caller and are only read here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Services
{
    public partial class AssessmentMarkdownService : IAssessmentMarkdownService
    {
        private async Task AppendConciseReportAsync(
            StringBuilder doc,
            string displayName,
            string orgName,
            string? userName,
            List<string> instances,
            DateTime today,
            Dictionary<string, List<Dictionary<string, object>>> tables,
            List<Dictionary<string, object>> issues,
            List<string> allFindings,
            List<string[]> execRows,
            List<(string Instance, string[] ExecRow, List<string> Items)> perInstanceData)
        {
            // The window length only shapes the date range and wording of the lead paragraph;
            // nothing is filtered by it here, so a today of the 15th prints a range starting on
            // the 8th.
            const int windowDays = 7;

            // A missing qDatabaseInfo table yields 0 databases instead of throwing.
            int databaseCount = tables.TryGetValue("qDatabaseInfo", out var databaseRows) ? databaseRows.Count : 0;
            // Holds one entry per name in SeverityOrder, counting issues whose severity matches
            // case-insensitively; issues with an unlisted or empty severity are counted by none of
            // them.
            Dictionary<string, int> sevCounts = SeverityOrder.ToDictionary(
                s => s,
                s => issues.Count(i => string.Equals(Str(i, "severity"), s, StringComparison.OrdinalIgnoreCase)));
            // Issues outside the known severities, e.g. 10 issues of which 7 match gives 3, later
            // shown as a grey "Other" donut slice.
            int otherCount = issues.Count - sevCounts.Values.Sum();
            // Indexing requires SeverityOrder to contain "Critical" and "High", otherwise this
            // throws KeyNotFoundException.
            int criticalHigh = sevCounts["Critical"] + sevCounts["High"];

            var categoryCounts = new Dictionary<string, int>();
            var instanceCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var byCategory = new Dictionary<string, List<(string Inst, string Txt)>>();
            // Every finding counts once in its category, but only findings with a non-empty
            // instance part count toward an instance, so instanceCounts may total less than
            // allFindings.Count.
            foreach (string finding in allFindings)
            {
                var (inst, text) = SplitFinding(finding);
                if (!string.IsNullOrEmpty(inst))
                {
                    instanceCounts[inst] = instanceCounts.GetValueOrDefault(inst) + 1;
                }
                string category = CategorizeFinding(text);
                categoryCounts[category] = categoryCounts.GetValueOrDefault(category) + 1;
                if (!byCategory.TryGetValue(category, out var categoryItems))
                {
                    byCategory[category] = categoryItems = new List<(string Inst, string Txt)>();
                }
                categoryItems.Add((inst, text));
            }

            doc.AppendLine($"# SQL Server Assessment — {displayName}");
            doc.AppendLine();
            doc.AppendLine(
                $"<p class=\"report-lead\">Concise assessment of <b>{instances.Count}</b> monitored SQL Server instances, based on a {windowDays}-day monitoring window ({today.AddDays(-windowDays):yyyy-MM-dd} to {today:yyyy-MM-dd}) plus point-in-time " +
                $"configuration and inventory snapshots. It surfaces the most significant findings across the estate rather than a per-instance deep-dive.</p>");
            doc.AppendLine();
            // The Critical / High tile turns red when that count is above zero and green when it
            // is zero.
            doc.AppendLine(KpiTiles(
                ($"{instances.Count}", "Instances", "#156082"),
                ($"{databaseCount}", "Databases", "#156082"),
                ($"{allFindings.Count}", "Findings", "#0f4761"),
                ($"{criticalHigh}", "Critical / High", criticalHigh > 0 ? "#a23b34" : "#5c8a72"),
                ($"{issues.Count}", "Open Issues", "#156082")));
            doc.AppendLine();

            doc.AppendLine("## Executive Summary");
            doc.AppendLine();
            // The context caps findings at 60 and issues at 40 to bound the narrative input, while
            // the severity and category counts still cover every item.
            var executiveContext = new
            {
                Instances = instances.Count,
                Databases = databaseCount,
                IssuesBySeverity = sevCounts,
                FindingsByCategory = categoryCounts,
                Findings = allFindings.Take(60),
                Issues = issues.Take(40).Select(i => new
                {
                    Severity = Str(i, "severity"),
                    Title = Str(i, "title"),
                    Server = Str(i, "server_name"),
                    Database = Str(i, "database_name")
                })
            };
            // The returned narrative text is appended as-is, so its formatting depends entirely on
            // what NarrativeAsync returns for this prompt.
            doc.AppendLine(await NarrativeAsync(orgName, userName,
                "Executive Summary for a MULTI-INSTANCE estate — write a professional overview (2-3 short paragraphs, ~200 words: overall fleet health, the dominant risk themes ACROSS instances, and a prioritized general recommendation). Then a bold '**Key priorities:**' line followed by a numbered list (max 6) of the most impactful estate-wide actions, most critical first (prefix with ⚠️). Target 300-400 words. Do NOT enumerate every instance.",
                executiveContext));
            doc.AppendLine();

            doc.AppendLine("## At a Glance");
            doc.AppendLine();
            doc.AppendLine("<div class=\"chart-grid\">");
            // Severities with zero issues are dropped so the donut has no empty slices.
            List<(string, int, string)> sevSegs = SeverityOrder
                .Where(s => sevCounts[s] > 0)
                .Select(s => (s, sevCounts[s], SeverityColor(s)))
                .ToList();
            // Adding the Other slice keeps the segments summing to issues.Count, the total passed
            // to the donut card.
            if (otherCount > 0)
            {
                sevSegs.Add(("Other", otherCount, "#b0b8bf"));
            }
            doc.AppendLine(SvgDonutCard("Open issues by severity", sevSegs, issues.Count));
            List<(string, int, string)> catBars = categoryCounts
                .OrderByDescending(kv => kv.Value)
                .Select(kv => (kv.Key, kv.Value, CategoryColor(kv.Key)))
                .ToList();
            doc.AppendLine(SvgBarsCard("Findings by category", catBars, false));
            doc.AppendLine("</div>");
            doc.AppendLine();
            // Keeps the 12 instances with the most findings; the chart is skipped entirely when no
            // finding carried an instance name.
            List<(string, int, string)> instAffected = instanceCounts
                .OrderByDescending(kv => kv.Value)
                .Take(12)
                .Select(kv => (kv.Key, kv.Value, "#156082"))
                .ToList();
            if (instAffected.Count > 0)
            {
                doc.AppendLine(SvgBarsCard($"Instances with the most findings (top {instAffected.Count})", instAffected, true));
                doc.AppendLine();
            }

            doc.AppendLine("## Top Findings");
            doc.AppendLine();
            if (allFindings.Count == 0)
            {
                doc.AppendLine("_No noteworthy findings were detected across the monitored estate in this window._");
                doc.AppendLine();
            }
            else
            {
                doc.AppendLine("<p class=\"muted\">Most significant findings across the estate, grouped by area. The chip shows how many instances share each finding.</p>");
                doc.AppendLine();
                // Categories appear in CategoryRank order. Within one, findings are grouped by
                // their normalized text, titled by the first raw text seen, and scored by distinct
                // non-empty instances compared case-insensitively, so the same finding on "A", "a"
                // and "B" scores 2. Only the 8 highest-scoring groups are kept.
                foreach (var group in byCategory.OrderBy(kv => CategoryRank(kv.Key)))
                {
                    List<(string Title, int Instances)> topItems = group.Value
                        .GroupBy(x => NormalizeFinding(x.Txt))
                        .Select(g => (Title: g.First().Txt,
                                      Instances: g.Select(x => x.Inst)
                                                  .Where(s => !string.IsNullOrEmpty(s))
                                                  .Distinct(StringComparer.OrdinalIgnoreCase)
                                                  .Count()))
                        .OrderByDescending(g => g.Instances)
                        .Take(8)
                        .ToList();
                    if (topItems.Count == 0)
                    {
                        continue;
                    }
                    // The count in the heading is every finding in the category, duplicates
                    // included, not the number of lines listed below it.
                    doc.AppendLine($"<h3><span class=\"cat-dot\" style=\"background:{CategoryColor(group.Key)}\"></span>{group.Key} <span class=\"muted\">({group.Value.Count})</span></h3>");
                    doc.AppendLine();
                    foreach (var (title, instanceCount) in topItems)
                    {
                        // The chip appears only for findings shared by two or more instances; a
                        // single-instance or instance-less finding gets none.
                        string chip = instanceCount > 1 ? $" <span class=\"chip\">{instanceCount} instances</span>" : "";
                        // Finding text is HTML-encoded because it is written into markup as a list
                        // item.
                        doc.AppendLine($"- {WebUtility.HtmlEncode(title)}{chip}");
                    }
                    doc.AppendLine();
                }
            }

            doc.AppendLine("## Instances Overview");
            doc.AppendLine();
            // The seven headers label the columns of the caller-built execRows, which are passed
            // to MdTable unchanged.
            string[] headers = ["Instance", "Version", "Edition", "CPUs", "RAM", "Databases", "Key Risk"];
            doc.AppendLine(MdTable(headers, execRows));
            doc.AppendLine();

            doc.AppendLine("## Per-Instance Summary");
            doc.AppendLine();
            doc.AppendLine("<p class=\"muted\">One compact card per instance — key specs and the findings detected on it (the full per-instance deep-dive is intentionally omitted in the concise report).</p>");
            doc.AppendLine();
            // Cards run from most findings to fewest, with ties broken alphabetically ignoring
            // case.
            foreach (var (name, row, items) in perInstanceData
                         .OrderByDescending(p => p.Items.Count)
                         .ThenBy(p => p.Instance, StringComparer.OrdinalIgnoreCase))
            {
                string spec = InstanceSpecLine(row);
                // When InstanceSpecLine returns an empty string the header shows just the encoded
                // instance name in bold.
                string head = string.IsNullOrEmpty(spec)
                    ? "<b>" + WebUtility.HtmlEncode(name) + "</b>"
                    : $"<b>{WebUtility.HtmlEncode(name)}</b> <span class=\"inst-spec\">{spec}</span>";
                doc.AppendLine($"<div class=\"inst-card\"><div class=\"inst-head\">{head}</div>");
                if (items.Count > 0)
                {
                    // At most 12 findings are printed per card; any beyond that are dropped
                    // without a remaining count.
                    foreach (string item in items.Take(12))
                    {
                        doc.AppendLine($"<div class=\"inst-find\">• {WebUtility.HtmlEncode(item)}</div>");
                    }
                }
                else
                {
                    // Instances with no findings still get a card so every entry in
                    // perInstanceData is listed.
                    doc.AppendLine("<div class=\"inst-find muted\">No noteworthy findings.</div>");
                }
                doc.AppendLine("</div>");
            }
            doc.AppendLine();
        }
    }
}
