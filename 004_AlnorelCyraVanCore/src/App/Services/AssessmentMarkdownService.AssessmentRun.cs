/*
 * Builds a SQL Server assessment for one organization and writes it as Markdown, an optional zip
 * of chart images and, when rendering succeeds, a PDF. GenerateAssessmentAsync loads the YAML
 * config and the organization's servers, editions, open issues and compliance tables, then
 * analyzes every instance in parallel. Concurrency is bounded by per-run semaphores and pacing
 * fields, which are reset here before any instance task starts. The per-instance results are then
 * assembled into either a concise report or a full one with an executive summary and per-server
 * sections.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Alnorel.CyraVan.Core.Compliance;

namespace Alnorel.CyraVan.Core.App.Services;

/// <summary>
/// Produces a SQL Server assessment report (Markdown) with charts and findings, then renders it to PDF.
/// </summary>
public partial class AssessmentMarkdownService : IAssessmentMarkdownService
{
    /// <summary>
    /// Returns the paths of every artifact it produced. PrimaryPath points to the best available
    /// one, preferring the PDF, then the image zip, then the Markdown.
    /// </summary>
    public async Task<AssessmentResult> GenerateAssessmentAsync(
        string organizationName,
        string userName,
        bool? forceConcise = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Assessment: START for org {Org}", organizationName);
        var stopwatch = Stopwatch.StartNew();
        // Run statistics live in a field shared with helper methods, so they are replaced here and
        // start from zero on each run.
        _stats = new RunStats();

        var configPath = _configuration["QPilotAssessment:ConfigYamlPath"] ?? "qpilot_assessment.yml";
        var yaml = Util.AssessmentConfigYaml.Load(configPath);

        var organization = await _data.GetOrganizationAsync(organizationName, cancellationToken);
        var displayName = FirstNonEmpty(organization.DisplayName, organizationName);

        var serverNames = await _data.GetEnabledServerNamesAsync(organizationName, cancellationToken);
        // Instance names swap backslashes for colons, so "HOST\SQL01" becomes "HOST:SQL01". This
        // colon form is what is passed to analysis, tagging and report text.
        var instances = serverNames.Select(s => s.Replace("\\", ":")).ToList();
        var engineEditions = await _data.GetEngineEditionsByInstanceAsync(organizationName, cancellationToken);
        var issues = await _data.GetOpenIssuesAsync(organizationName, cancellationToken);

        // Case-insensitive keys let helpers look up tables regardless of the casing they use.
        var tables = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
        var tableNames = new[]
        {
            "qHostInfo", "qServerProperties", "qServerConfiguration", "qDatabaseInfo", "qVLFInfo", "qVolumeInfo",
            "qMemoryUsageByDatabase", "qMemoryClerks", "qNUMAInfo", "qCpuUsageByDatabase", "qIOUsageByDatabase",
            "qMissingIndexes", "qPossibleBadIndexes", "qAgentJobs", "qLastKnownCheckdb", "qServerPrincipals",
            "qServices", "qGlobalTraceFlags"
        };
        // Tables are fetched one after another, and each name in the list gets an entry even if
        // its list is empty. Later indexing such as tables["qDatabaseInfo"] relies on that.
        foreach (var db in tableNames)
        {
            tables[db] = await _data.GetComplianceTableAsync(organizationName, db, cancellationToken);
        }

        var outputDir = _configuration["QPilotAssessment:OutputPath"];
        if (string.IsNullOrWhiteSpace(outputDir))
        {
            outputDir = Path.GetTempPath();
        }
        // The stamp has minute resolution, so two runs for the same organization within one minute
        // share a work directory and file names.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmm");
        var workDir = Path.Combine(outputDir, "Assessment_" + organizationName + "_" + stamp);
        Directory.CreateDirectory(workDir);

        var md = new StringBuilder();
        var allFindings = new List<string>();
        var summaryRows = new List<string[]>();
        var serverSections = new List<string>();

        var maxParallel = _configuration.GetValue<int?>("QPilotAssessment:MaxParallelInstances") ?? 4;
        // SemaphoreSlim throws on a negative count and admits no waiter at zero, so values below 1
        // are raised to 1.
        if (maxParallel < 1)
        {
            maxParallel = 1;
        }
        var conciseThreshold = _configuration.GetValue<int?>("QPilotAssessment:ConciseModeInstanceThreshold") ?? DefaultConciseModeInstanceThreshold;
        // An explicit forceConcise wins. Otherwise, with a threshold of 10, a run over 12
        // instances is concise and one over 9 is full.
        var concise = forceConcise ?? instances.Count >= conciseThreshold;
        _logger.LogInformation("Assessment: {Mode} report for org {Org} ({Count} instances, threshold {Threshold}, forced={Forced})",
            concise ? "CONCISE" : "FULL",
            organizationName,
            instances.Count,
            conciseThreshold,
            forceConcise?.ToString() ?? "auto");

        var maxRenders = _configuration.GetValue<int?>("QPilotAssessment:MaxParallelChartRenders") ?? 1;
        if (maxRenders < 1)
        {
            maxRenders = 1;
        }
        // The chart gate and pacing delay are fields read by the rendering helpers, so they must
        // be set before the instance tasks below start.
        _chartRenderGate = new SemaphoreSlim(maxRenders);
        _interChartDelayMs = _configuration.GetValue<int?>("QPilotAssessment:InterChartDelayMs") ?? DefaultInterChartDelayMs;
        if (_interChartDelayMs < 0)
        {
            _interChartDelayMs = 0;
        }
        _chartStarted = 0;

        var maxInflux = _configuration.GetValue<int?>("QPilotAssessment:MaxParallelInfluxQueries") ?? 4;
        if (maxInflux < 1)
        {
            maxInflux = 1;
        }
        _interQueryDelayMs = _configuration.GetValue<int?>("QPilotAssessment:InterQueryDelayMs") ?? DefaultInterQueryDelayMs;
        if (_interQueryDelayMs < 0)
        {
            _interQueryDelayMs = 0;
        }
        _influxQueryGate = new SemaphoreSlim(maxInflux);
        // These counters track Influx queries across all instances in this run and are reset
        // together with the new gate.
        _influxInFlight = _influxStarted = _influxCompleted = 0;

        _logger.LogInformation("Assessment: processing {Count} instances with {Parallel} parallel slots, {Renders} concurrent chart renders ({ChartDelay}ms paced), {Influx} concurrent Influx queries, {Delay}ms inter-query pacing",
            instances.Count, maxParallel, maxRenders, _interChartDelayMs, maxInflux, _interQueryDelayMs);

        // Each instance owns slot i of this array, so assembly afterwards follows the instances
        // order regardless of which task finishes first.
        var results = new (string? ServerMarkdown, string[] SummaryRow, List<string> Findings)[instances.Count];
        var semaphore = new SemaphoreSlim(maxParallel);
        // ToList forces every task to be created at once, and the shared semaphore limits how many
        // proceed at a time. WhenAll surfaces any exception from an instance task.
        await Task.WhenAll(instances
            .Select((inst, index) => AnalyzeInstanceSlotAsync(
                inst, index, results, semaphore, organization, yaml, engineEditions, issues, tables,
                workDir, concise, organizationName, userName, cancellationToken))
            .ToList());

        var perInstance = new List<(string Instance, string[] SummaryRow, List<string> Findings)>();
        for (var i = 0; i < instances.Count; i++)
        {
            // An instance with no Markdown section still contributes its summary row and findings.
            if (results[i].ServerMarkdown != null)
            {
                serverSections.Add(results[i].ServerMarkdown!);
            }
            // Findings are tagged with their instance only in the combined list; perInstance keeps
            // the untagged originals.
            allFindings.AddRange(results[i].Findings.Select(f => TagFinding(instances[i], f)));
            _stats.Findings += results[i].Findings.Count;
            summaryRows.Add(results[i].SummaryRow);
            perInstance.Add((instances[i], results[i].SummaryRow, results[i].Findings));
        }

        // The window ends at today's UTC midnight. The full report describes the seven days before
        // it, from windowEnd minus 7 days to windowEnd.
        var windowEnd = DateTime.UtcNow.Date;
        if (concise)
        {
            await AppendConciseReportAsync(md, organizationName, userName, displayName, instances, summaryRows,
                allFindings, issues, tables, windowEnd, perInstance);
        }
        else
        {
            md.AppendLine($"# SQL Server Assessment — {displayName}");
            md.AppendLine();
            md.AppendLine($"This document contains the assessment of SQL Server instance{(instances.Count == 1 ? "" : "s")} {string.Join(", ", instances.Select(i => "**" + i + "**"))}, based on a 7-day monitoring window ({windowEnd.AddDays(-7):yyyy-MM-dd} to {windowEnd:yyyy-MM-dd}) plus point-in-time configuration and inventory snapshots.");
            md.AppendLine();
            md.AppendLine("## Executive Summary");
            md.AppendLine();

            // A finding counts as critical if its text contains any of these substrings. It is
            // counted once even when several match.
            var criticalCount = allFindings.Count(f =>
                f.Contains("Configuration:") || f.Contains("free space") || f.Contains("CHECKDB") || f.Contains("latency"));
            // The glance line is raw HTML with CRLF line breaks, embedded directly in the
            // Markdown.
            md.AppendLine(
                $"<p class=\"glance\">\r\n    <span><b>{instances.Count}</b> instances</span> &nbsp;·&nbsp;\r\n    <span><b>{tables["qDatabaseInfo"].Count}</b> databases</span> &nbsp;·&nbsp;\r\n    <span><b>{allFindings.Count}</b> findings (<b>{criticalCount}</b> critical)</span> &nbsp;·&nbsp;\r\n    <span><b>{issues.Count}</b> open issues</span> &nbsp;·&nbsp;\r\n    <span><b>7-day</b> window</span>\r\n</p>");
            md.AppendLine();
            md.AppendLine(MdTable(new[] { "Instance", "Version", "Edition", "CPUs", "RAM", "Databases", "Key Risk" }, summaryRows));
            md.AppendLine();

            // Only the first 50 issues go into the narrative context, while the glance line above
            // reports the full issue count.
            var narrativeContext = new
            {
                Instances = instances,
                Findings = allFindings,
                Issues = issues.Take(50).Select(i => new
                {
                    Title = Str(i, "title"),
                    Description = Str(i, "description"),
                    Server = Str(i, "server_name"),
                    Database = Str(i, "database_name"),
                }),
            };
            md.AppendLine(await NarrativeAsync(organizationName, userName,
                "Executive Summary — write a professional executive overview (2 short paragraphs, ~150 words: overall health, main themes, general recommendation), then a bold '**Top findings:**' line followed by a numbered list of the top findings (max 10, ordered by impact, prefix the most critical with ⚠\uFE0F). Target 250-350 words total.",
                narrativeContext));
            md.AppendLine();
            foreach (var section in serverSections)
            {
                md.AppendLine(section);
            }
        }

        // The Markdown is written before zipping and PDF rendering, so it exists even if both
        // later steps fail.
        var markdownPath = Path.Combine(workDir, $"Assessment_{organizationName}_{stamp}.md");
        await File.WriteAllTextAsync(markdownPath, md.ToString(), cancellationToken);

        string? imagesZipPath = null;
        var imgDir = Path.Combine(workDir, "img");
        // The zip is made only when the img folder exists and holds at least one file at its top
        // level; otherwise imagesZipPath stays null.
        if (Directory.Exists(imgDir) && Directory.EnumerateFiles(imgDir).Any())
        {
            imagesZipPath = Path.Combine(outputDir, $"Assessment_{organizationName}_{stamp}_images.zip");
            // ZipFile.CreateFromDirectory throws if the destination already exists, which can
            // happen when a run repeats within the same minute.
            if (File.Exists(imagesZipPath))
            {
                File.Delete(imagesZipPath);
            }
            ZipFile.CreateFromDirectory(imgDir, imagesZipPath);
        }

        string? pdfPath = null;
        try
        {
            // The path is assigned before rendering, so the catch must reset it to null to avoid
            // reporting a PDF that was not produced.
            pdfPath = Path.Combine(outputDir, $"Assessment_{organizationName}_{stamp}.pdf");
            await RenderPdfAsync(md.ToString(), displayName, workDir, pdfPath, cancellationToken);
        }
        catch (Exception ex)
        {
            // A render failure is logged and swallowed, leaving the Markdown and zip as the
            // deliverables.
            _logger.LogError(ex, "Assessment: PDF rendering failed for org {Org}, delivering md/zip instead", organizationName);
            pdfPath = null;
        }

        // With no PDF and no images, the primary artifact falls back to the Markdown file.
        var primaryPath = pdfPath ?? imagesZipPath ?? markdownPath;
        LogRunStats(organizationName, userName, stopwatch, instances.Count, primaryPath);
        return new AssessmentResult
        {
            PdfPath = pdfPath,
            MarkdownPath = markdownPath,
            ImagesZipPath = imagesZipPath,
            PrimaryPath = primaryPath,
            StatsRecapHtml = BuildStatsRecapHtml(organizationName, userName, stopwatch, instances.Count),
        };
    }
}
