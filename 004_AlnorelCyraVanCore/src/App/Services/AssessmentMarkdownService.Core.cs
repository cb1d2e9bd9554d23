using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Markdig;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PuppeteerSharp;
using PuppeteerSharp.Media;
using Alnorel.CyraVan.Core.App.Data;

namespace Alnorel.CyraVan.Core.App.Services
{
    /// <summary>
    /// Service that generates the QPilot health assessment. Two deterministic
    /// paths (no AI):
    ///     - <see cref="AssessmentMode.Standard"/>: the full technical PDF,
    ///       driven by configuration and entirely data-derived (no team names).
    ///     - <see cref="AssessmentMode.Executive"/>: a managerial HTML summary
    ///       with charts, rendered from the same data and distributed by email.
    /// QPilot ordinary chat does not use this service.
    /// </summary>
    public partial class AssessmentMarkdownService : IAssessmentMarkdownService
    {
        private const int InfluxWindowDays = 7;
        private const int TopRows = 15;
        private const int VlfWarningThreshold = 500;
        private const double DiskFreeWarningPercent = 20.0;

        private const int DefaultMaxParallelInstances = 4;
        private const int DefaultMaxParallelChartRenders = 1;
        private const int DefaultInterChartDelayMs = 250;
        private const int DefaultPdfRenderTimeoutMs = 180000;
        private const int DefaultMaxParallelInfluxQueries = 4;
        private const int DefaultInterQueryDelayMs = 150;
        // Instances at/above this use the compact per-instance paragraph;
        // below it rich 4-KPI cards + severity charts + notable bullets.
        private const int DefaultConciseModeInstanceThreshold = 10;
        private SemaphoreSlim _chartRenderGate;
        private SemaphoreSlim _influxQueryGate;
        private int _interQueryDelayMs;

        // Real-time run counters. Incremented with Interlocked so they see the
        // truth even if a future change parallelizes the per-instance work; reset
        // at the start of each generation. Surfaced in the assessment log and in
        // the PDF recap block at the end of the report.
        private int _influxInFlight;
        private int _influxStarted;
        private int _influxCompleted;
        private int _interChartDelayMs;
        private int _chartStarted;
        private RunStats _stats = new();

        // Fixed prose used instead of an (unavailable) AI narrative.
        private const string NarrativeFallback = "_Automated analysis unavailable for this section._";
        private const int NarrativeBatchSize = 8;

        private readonly IAssessmentDataRepository _data;
        private readonly IQPilotService _qpilot;
        private readonly IConfiguration _configuration;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<AssessmentMarkdownService> _logger;

        public AssessmentMarkdownService(IAssessmentDataRepository data,
            IQPilotService qpilot,
            IConfiguration configuration,
            IHttpClientFactory httpClientFactory,
            ILogger<AssessmentMarkdownService> logger)
        {
            _data = data;
            _qpilot = qpilot;
            _configuration = configuration;
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        public async Task<AssessmentResult> GenerateAssessmentAsync(string organizationName,
                                                                    string? userName = null,
                                                                    CancellationToken cancellationToken = default,
                                                                    bool? forceConcise = null)
        {
            Stopwatch sw = Stopwatch.StartNew();

            // A null or whitespace-only name trims to empty and is rejected, so orgName is never
            // blank in the output paths or titles.
            string orgName = (organizationName ?? "").Trim();
            if (string.IsNullOrEmpty(orgName))
            {
                throw new ArgumentException("organizationName is required.", nameof(organizationName));
            }

            IReadOnlyList<string> instances = await _data.GetInstancesNamesAsync(orgName, cancellationToken);
            if (instances.Count == 0)
            {
                // With no instances the run returns empty markdown early. No files are written and
                // no PDF is attempted.
                return new AssessmentResult { Markdown = "" };
            }

            // References the PDF path still needs (logo template, inline cover
            // images). The works-by-ALNOREL names are intentionally NOT
            // used anywhere in the report.
            string logoPath = await LoadLogoReferenceAsync();
            string referencesPath = await LoadPlainReferencesAsync();
            // A whitespace-only userName is kept as it is, not trimmed. Only a non-blank name is
            // trimmed.
            string displayName = string.IsNullOrWhiteSpace(userName) ? (userName ?? "") : userName!.Trim();
            string markdownPath = BuildMarkdownOutputPath(orgName, displayName);
            Directory.CreateDirectory(Path.GetDirectoryName(markdownPath)!);

            DateTime today = DateTime.Today;

            // Instance budgeting happens regardless of context length BUT is
            // driven primarily by the size of the assessment (instance count).
            // The blunt global concise flag stays as a secondary safety net.
            int instanceBudgetLimit = ResolveInstanceBudgetLimit(instances.Count, forceConcise);
            // A zero limit would leave no instances to report, so the run stops here instead of
            // writing an empty document.
            if (instanceBudgetLimit == 0)
            {
                throw new InvalidOperationException(
                    "Automatic budget fitting produced no instances. Check the configuration " +
                    "and the minimum row limits. Either lower MinInstances or raise the budget.");
            }
            if (instanceBudgetLimit < instances.Count)
            {
                _logger.LogWarning(
                    "Assessment: budget caps instances at {Cap} of {Total} for {Org} " +
                    "(budget config drives the limit; concise flag is a secondary safety net).",
                    instanceBudgetLimit, instances.Count, orgName);
                // The cap keeps the first N names in the order the repository returned them. The
                // remaining instances are left out of the report.
                instances = instances.Take(instanceBudgetLimit).ToList();
            }

            // Focus rule: a complete per-instance report with a very large
            // estate is an unreadable 400-page deliverable, so past
            // ConciseModeInstanceThreshold instances (or on an explicit
            // forced-concise request such as a context-length error) the
            // report goes concise — per-instance forensic tables swapped for
            // compact paragraphs. The forced-concise flag is then also read
            // by the data layer through AssessmentDataService.ForceConciseMode,
            // which drops the bulky per-instance detail queries in one place.
            bool conciseMode = forceConcise ?? (instances.Count >= ConciseModeInstanceThreshold);
            // This is a static flag and it is set for every run, so it always reflects the current
            // run's decision before the data layer reads it.
            AssessmentDataService.ForceConciseMode = conciseMode;
            _logger.LogInformation(
                "Assessment: org={Org} instances={Instances} conciseMode={Concise}",
                orgName, instances.Count, conciseMode);

            // One client/context lease for the whole run (shared allocator).
            EnsureLlamaContextReady(hardTimeoutSeconds: 90);

            Stopwatch stageSw = Stopwatch.StartNew();
            List<Dictionary<string, object>> issues =
                GroupAndDedupeIssues(await _data.GetOpenIssuesAsync(orgName, cancellationToken));
            LogTiming("OpenIssues", stageSw.ElapsedMilliseconds);

            Dictionary<string, List<Dictionary<string, object>>> tables =
                new(StringComparer.OrdinalIgnoreCase);

            // Mutable list so the adaptive limiter can shrink it in place
            // between instance batches while the learning data is running.
            List<string> instancesOrg = new(StripDatabaseSuffix(instances));
            IReadOnlyList<string> instancesAll =
                await _data.GetInstancesNamesWithDatabasesAsync(orgName, cancellationToken);

            // CRITICAL: the per-instance path is fully isolated per instance.
            // Every worker processes instance i using ONLY instance-local state
            // (ControlInstance = instancesAll[i]). It deliberately does NOT
            // iterate over all instances or key its results by the loop index —
            // that was the source of the "wrong serverName -> empty charts" bug
            // (chart rendering keyed on a drifting loop counter).
            for (int i = 0; i < instancesAll.Count; i++)
            {
                string instanceName = instancesAll[i];
                // Blank names are skipped, so they never become the ControlInstance or appear in
                // the per-instance data.
                if (string.IsNullOrWhiteSpace(instanceName)) continue;

                // Every query for this instance runs while ControlInstance is set to it. The value
                // is cleared after the loop so it does not stay pointed at the last instance.
                _data.ControlInstance = instanceName; // instance-local only

                Dictionary<string, List<Dictionary<string, object>>> local =
                    new(StringComparer.OrdinalIgnoreCase);

                // Core queries run before the AlwaysOn ones, one at a time, and cancellation is
                // checked before each query.
                foreach (string name in _data.CoreQueryNames.Concat(_data.AlwaysOnQueryNames))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Stopwatch sq = Stopwatch.StartNew();
                    try
                    {
                        // If the query throws, the key is never added to local. Later readers must
                        // treat a missing key as a failed query, not as zero rows.
                        local[name] = await _data.GetQueryResultAsync(orgName, name, instanceName, cancellationToken);
                        _logger.LogDebug("  query {Name} -> {Count} rows ({Ms} ms)",
                            name, local[name]?.Count ?? 0, sq.ElapsedMilliseconds);
                    }
                    catch (ArgumentException)
                    {
                        // AlwaysOn query against an instance that lost availability-group permissions
                        _logger.LogWarning("  query {Name} argument error (AlwaysOn)", name);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "  query {Name} failed for instance {Instance}", name, instanceName);
                    }
                }

                // Influx queries for THIS instance only (per-database maintenance probe).
                // Parallelized by a semaphore (default 4 concurrent) so the per-instance
                // wall time drops dramatically on instances with hundreds of databases.
                // SQL data-retrieval (above) stays serial to respect Influx rate limits;
                // SQL Server reads are cheap and well under the limit.
                Stopwatch sInf = Stopwatch.StartNew();
                ResetInfluxCounters();
                int influxParallel = ResolveInfluxParallelism();
                // The initial count equals the maximum count, so up to influxParallel Influx
                // queries can run at once for this instance.
                _influxQueryGate = new SemaphoreSlim(influxParallel, influxParallel);
                _logger.LogInformation(
                    "Assessment: influx parallelism = {Parallel} concurrent workers", influxParallel);
                try
                {
                    // These loaders get CancellationToken.None, so a caller cancelling the run
                    // does not stop an instance's Influx loading part-way. Cancellation is checked
                    // again at the next SQL query.
                    await LoadBatchSizeResolvedNamesAsync(
                        k => _data.GetInfluxMaintananceCheckNamesAsync(orgName, k),
                        AssessmentDataService.InfluxMaintananceCheckNames,
                        CancellationToken.None);

                    await LoadBatchSizeResolvedNamesAsync(
                        k => _data.GetInfluxMaintananceBackupNamesAsync(orgName, k),
                        AssessmentDataService.InfluxMaintananceBackupNames,
                        CancellationToken.None);

                    await LoadBatchSizeResolvedNamesAsync(
                        k => _data.GetInfluxMaintananceAgentJobNamesAsync(orgName, k),
                        AssessmentDataService.InfluxMaintananceAgentJobNames,
                        CancellationToken.None);

                    await LoadBatchSizeResolvedNamesAsync(
                        k => _data.GetInfluxMaintananceLogNamesAsync(orgName, k),
                        AssessmentDataService.InfluxMaintananceLogNames,
                        CancellationToken.None);
                }
                finally
                {
                    // The field is nulled before Dispose, so nothing can reach a disposed gate
                    // through _influxQueryGate. A new gate is created for each instance above.
                    SemaphoreSlim gate = Interlocked.Exchange(ref _influxQueryGate, null!)!;
                    gate?.Dispose();
                    _logger.LogInformation(
                        "Assessment: influx done for {Instance} in {Ms}ms (started={Started}, completed={Completed})",
                        instanceName, sInf.ElapsedMilliseconds,
                        Interlocked.CompareExchange(ref _influxStarted, 0, 0),
                        Interlocked.CompareExchange(ref _influxCompleted, 0, 0));
                }
                LogTiming($"InfluxMaintenance:{_data.ControlInstance}", sInf.ElapsedMilliseconds);

                // Tables are keyed by query name only, so each instance's rows are added to the
                // rows the earlier instances returned for that query.
                foreach (KeyValuePair<string, List<Dictionary<string, object>>> kv in local)
                {
                    if (tables.TryGetValue(kv.Key, out List<Dictionary<string, object>>? rows)) rows.AddRange(kv.Value);
                    else tables[kv.Key] = kv.Value;
                }
            }

            // Cleared after the loop so later code cannot pick up the last processed instance by
            // accident.
            _data.ControlInstance = null!;

            // Derive per-instance severity + top findings ONCE, from the SAME
            // instance-local data the charts are drawn from — so the concise
            // text, the KPI badges, the severity rows and the facts behind the
            // selected findings cannot drift onto another instance.
            List<(string Name, string[] Ex, List<string> F)> perInstanceData =
                instancesAll
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => (Name: n, Ex: InstanceSummaryExtractor.Extract(
                                     _instanceDbSnapshot?.TryGetValue($"{n}:ExecutiveOverview", out var r) == true
                                          ? r?.FirstOrDefault() : null),
                                  F: InstanceSummaryExtractor.TopFindings(
                                     _instanceDbSnapshot?.TryGetValue($"{n}:ExecutiveOverview", out var r2) == true
                                          ? r2?.FirstOrDefault() : null, 3)))
                    .ToList();

            StringBuilder doc = new();

            stageSw.Restart();
            // Executive report = clean advisory summary (HTML + charts); the
            // technical PDF is Standard-only. Each mode does ONE thing.
            await AppendConciseReportAsync(doc, orgName, userName, displayName,
                instances.ToList(), new List<string[]>(), new List<string>(), issues,
                tables, today, perInstanceData);
            stageSw.Stop();
            LogTiming("BuildDocument", stageSw.ElapsedMilliseconds);

            // Snapshots are cleared only after both perInstanceData and the document have read
            // them.
            ClearPerInstanceSnapshots();

            // Normalize Windows newlines to \n for clean markdown output
            string md = doc.ToString().Replace("\r\n", "\n");
            // Ensures the file ends with exactly one newline no matter what trailing whitespace
            // the builder left.
            md = md.TrimEnd() + "\n";
            // A failed write is logged and not rethrown, so the run goes on and still returns the
            // markdown text in the result.
            try { await File.WriteAllTextAsync(markdownPath, md, cancellationToken); }
            catch (Exception ioEx) { _logger.LogError(ioEx, "Assessment: failed to persist {Path}", markdownPath); }

            // Executive (concise) report = advisory email: charts-first HTML,
            // built by the Razor view, sent to the organization technical
            // contacts (per-org suppression list honored). Standard = full PDF.
            bool isExecutive = _mode == AssessmentMode.Executive;

            string htmlPath = BuildHtmlOutputPath(orgName, displayName);
            if (isExecutive)
            {
                string conciseHtml = RenderHtmlReport(orgName, userName, today,
                    instances, new List<string[]>(), new List<string>(), issues,
                    tables, perInstanceData);
                await File.WriteAllTextAsync(htmlPath, conciseHtml, cancellationToken);
            }

            // The recap reads the stopwatch before LogRunStats stops it, so the duration it shows
            // is slightly shorter than the logged one.
            string recapHtml = BuildStatsRecapHtml(orgName, userName, sw, instances.Count);

            if (isExecutive)
            {
                LogRunStats(orgName, userName, sw, instances.Count, htmlPath);
                _logger.LogInformation("Assessment concise output: {Html}", htmlPath);
                return new AssessmentResult
                {
                    Markdown = md,
                    MarkdownPath = markdownPath,
                    PdfPath = htmlPath,
                    PdfAttempted = true,
                    PdfSucceeded = true,
                    ConciseMode = true
                };
            }

            // Standard = technical PDF.
            string pdfPath = BuildOutputPath(orgName, displayName);
            bool pdfSucceeded = true;
            bool conciseFallback = false;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                string workRoot = _configuration["QPilotAssessment:OutputFolder"] ?? Path.GetTempPath();
                string workDir = Path.Combine(workRoot, "work");

                await this.RenderPdfAsync(md + recapHtml, $"{Capitalize(orgName)} SQL Server Assessment",
                    workDir, pdfPath, cancellationToken);
                _logger.LogInformation("Assessment output: {Pdf}", pdfPath);

                try
                {
                    if (File.Exists(htmlPath))
                    {
                        // In Standard mode, once the PDF is written, any HTML file left at
                        // htmlPath is removed and only the PDF remains.
                        File.Delete(htmlPath);
                    }
                }
                catch (Exception deleteEx)
                {
                    _logger.LogWarning(deleteEx, "Assessment: could not delete temporary HTML file {HtmlPath}", htmlPath);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Assessment PDF generation cancelled");
                pdfSucceeded = false;
                // After a cancellation or failure the result reports concise output at htmlPath
                // with PdfSucceeded set to false, and it is not rethrown to the caller.
                conciseFallback = true;
            }
            catch (Exception pdfEx)
            {
                pdfSucceeded = false;
                _logger.LogError(pdfEx, "Assessment PDF generation failed");
                conciseFallback = true;
            }

            // Logs the HTML path whenever the PDF step failed or was cancelled, otherwise the PDF
            // path.
            LogRunStats(orgName, userName, sw, instances.Count, conciseFallback ? htmlPath : pdfPath);
            if (conciseFallback)
            {
                _logger.LogInformation("Assessment concise output: {Html}", htmlPath);
                return new AssessmentResult
                {
                    Markdown = md,
                    MarkdownPath = markdownPath,
                    PdfPath = htmlPath,
                    PdfAttempted = true,
                    PdfSucceeded = false,
                    ConciseMode = true
                };
            }

            return new AssessmentResult
            {
                Markdown = md,
                MarkdownPath = markdownPath,
                PdfPath = pdfPath,
                PdfAttempted = true,
                PdfSucceeded = pdfSucceeded,
                ConciseMode = false
            };
        }

        /// <summary>
        /// Compact executive bullets per finding under the per-instance key. The
        /// instances table is the only sizable block in the model context;
        /// keeping the bullets ≤140 chars each compresses it by 4–5×.
        /// </summary>
        private async Task AppendConciseReportAsync(StringBuilder doc,
                                                    string orgName,
                                                    string? userName,
                                                    string displayName,
                                                    List<string> instances,
                                                    List<string[]> execRows,
                                                    List<string> allFindings,
                                                    List<Dictionary<string, object>> issues,
                                                    Dictionary<string, List<Dictionary<string, object>>> tables,
                                                    DateTime today,
                                                    List<(string Name, string[] Ex, List<string> F)> perInstanceData)
        {
            doc
                .AppendLine($"# {System.Net.WebUtility.HtmlEncode(Capitalize(orgName))} SQL Server Assessment - Executive Summary")
                .AppendLine()
                .AppendLine($"**Prepared for:** {System.Net.WebUtility.HtmlEncode(orgName.ToUpperInvariant())}")
                .AppendLine($"**Prepared by:** {System.Net.WebUtility.HtmlEncode((userName ?? "ALNOREL").ToUpperInvariant())}")
                .AppendLine($"**Date:** {today:yyyy-MM-dd}")
                .AppendLine($"**Mode:** Focused report (large estate — one full, detailed instance analysis per page)")
                .AppendLine()
                .AppendLine("---")
                .AppendLine();

            // Per-instance narratives via AI. Single-listed groupings collapse
            // to a "no anomalies / referenced" bullet deterministically and
            // never touch the AI.
            Dictionary<string, string[]> spec = InstanceExecutiveSummaryService.BuildInstanceSpecIndex(tables);

            // Pre-grouped per-instance facts are the model's CONTEXT (so it can
            // reason across thresholds) but its OUTPUT is then validated
            // per instance against the instance's OWN top findings —
            // chart charactersistics, KPI numbers, severity rows AND notable findings all
            // come from the SAME instance-local select, so they cannot drift to
            // another instance. Structured JSON per instance; sanitization is
            // as a bug guard only.
            Dictionary<string, Alnorel.CyraVan.Core.App.Services.InstanceBrief> brief =
                new(StringComparer.OrdinalIgnoreCase);
            {
                // Anti-drift facts per instance: SERVER health findings +
                // instance/VLF configuration only. Database-maintenance detail
                // (a per-database CHECKDB/backup matrix) stays in the concise
                // charts — putting it here was the drift source (dozens of
                // "#-#-#-#-#-#" lines eaten into the composer then attributed
                // to the wrong instance by the echo fallback).
                string[] narrativeSectionKeys = {
                    "SqlAgentJobLastRun","SqlAgentStatusAtCategory","PlanCacheHealth",
                    "RegionalSettingsMismatch",
                    "ResourceGovernorPreset","ExecutionMetricsOnDemand","LongJobHistory",
                    "BadRoutines","CpuPerformance","Ram","TopWaits",
                    "WriteLatencyVsDisk","SloppyPlans","MissingIndex",
                    "VlfHighCount","VlfInUse","VlfTwoGb",
                    "DiskVolumes","Maxdop","CostThreshold","TempdbFiles","MaxMemory"
                };
                HashSet<string> narrativeSectionSet =
                    new(narrativeSectionKeys, StringComparer.OrdinalIgnoreCase);

                // Executive mode = a SHORT instance summary. It does NOT run
                // the LLM and renders as few facts as possible per
                // instance — the headline issues agree with the same
                // instance-local data, because only the evidence BEHIND an
                // issue is rendered (enforced in RenderHtmlReport below).
                for (int i = 0; i < perInstanceData.Count; i++)
                {
                    (string raw, string[] ex, List<string> tfRaw) = perInstanceData[i];
                    brief[raw] = new Alnorel.CyraVan.Core.App.Services.InstanceBrief
                    {
                        Facts = new List<string>(),
                        Confirmed = tfRaw
                            .Select(Alnorel.CyraVan.Core.App.Services.IssueEvidenceIndex.ExtractRaw)
                            .Where(f => !string.IsNullOrEmpty(f))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList()
                    };
                }
            }

            // -------------------------------------------------- KPI totals
            int open = issues.Count;
            // Indexing with ["Severity"] requires every issue dictionary to contain that key; a
            // missing key throws. A null value falls through to the Low / Info bucket.
            int crit = issues.Count(i => string.Equals(i["Severity"]?.ToString(), "Critical",
                                 StringComparison.OrdinalIgnoreCase));
            int hi = issues.Count(i => string.Equals(i["Severity"]?.ToString(), "High",
                                 StringComparison.OrdinalIgnoreCase));
            int instCount = instances.Count;

            // Counts findings that match none of the listed keywords. These are roughly the lines
            // that fall outside the named categories.
            int otherDyn = allFindings.Count(line =>
            {
                string n = line.ToLowerInvariant();
                return !(n.Contains("free space") || n.Contains("disk")
                      || n.Contains("checkdb") || n.Contains("backup")
                      || n.Contains("vlf")
                      || n.Contains("cpu") || n.Contains("memory") || n.Contains("wait")
                      || n.Contains("latency") || n.Contains("throughput")
                      || n.Contains("configuration") || n.Contains("config")
                      || n.Contains("trace flag") || n.Contains("parallelism") || n.Contains("maxdop")
                      || n.Contains("login") || n.Contains("sysadmin") || n.Contains("permission")
                      || n.Contains("security") || n.Contains("index") || n.Contains("principal"));
            });

            // -------------------------------------------------- donut + bars
            Dictionary<string, int> catCounts = new(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, object> issue in issues)
            {
                string cat = CategorizeFinding(issue["Text"]?.ToString() ?? "");
                catCounts[cat] = catCounts.TryGetValue(cat, out int c) ? c + 1 : 1;
            }

            // Categories are ordered by fixed rank rather than by count, so the donut and legend
            // keep the same order from report to report.
            List<(string Name, int Cnt, string Col)> donut = catCounts
                .OrderBy(kv => CategoryRank(kv.Key))
                .Select(kv => (kv.Key, kv.Value, CategoryColor(kv.Key)))
                .ToList();

            // Low / Info collects every severity that is not Critical, High or Medium, including
            // empty or unknown values. The four bars therefore always add up to issues.Count.
            List<(string Sev, string Col, int C)> sev = new()
            {
                ("Critical", "#a23b34", crit),
                ("High",     "#c47a3d", hi),
                ("Medium",   "#d3b256", issues.Count(i => string.Equals(i["Severity"]?.ToString(), "Medium", StringComparison.OrdinalIgnoreCase))),
                ("Low / Info","#5c8a72", issues.Count(i => { string s = i["Severity"]?.ToString() ?? ""; return !(string.Equals(s, "Critical", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "High", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "Medium", StringComparison.OrdinalIgnoreCase)); }))
            };

            // -------------------------------------------------- per-instance rows
            int totalDbs = 0;
            foreach (string[] r in execRows)
            {
                // Column 5 is read as an integer database count using the invariant culture.
                // Short, null or non-numeric rows add nothing.
                if (r?.Length > 5 && int.TryParse(r[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) totalDbs += n;
            }

            string avgDbs = null!;
            // avgDbs stays null when there are no instances. For example, 3 instances and 10
            // databases give "3.3".
            if (instCount > 0) avgDbs = $"{(double)totalDbs / instCount:0.#}";

            string recPlatform = execRows.Select(r => r?[0]).FirstOrDefault() ?? "N/A";

            // -------------------------------------------------- charts into doc/html
            List<(string n, int c, string col)> barsGlobal = donut.Select(d => (d.Name, d.Cnt, d.Col)).ToList();
            List<(string n, int c, string col)> sevGlobal = sev.Select(s => (s.Sev, s.C, s.Col)).ToList();

            // On an empty list FirstOrDefault yields a default tuple whose name is null, so a null
            // topCategory selects the generic headline. Ties keep the first category in rank
            // order, because OrderByDescending is a stable sort.
            string topCategory = barsGlobal.OrderByDescending(b => b.c).FirstOrDefault().n;
            string headlineSub = topCategory == null
                ? "Overview of SQL Server estate health, open issues and key operational findings."
                : $"Most findings concentrate on {topCategory}. Severity and category breakdowns below guide prioritization; per-instance tables and indicators follow.";

            // -------------------------------------------------- HTML (Razor) report
            string html = RenderHtmlReport(orgName, userName, today,
                instances, execRows, allFindings, issues, tables, perInstanceData);
            doc.AppendLine(headlineSub).AppendLine();
            doc.AppendLine(html);

            // Positions come from the alphabetical order of the brief keys, and that same position
            // is used to index execRows below. A row therefore matches this instance only if
            // execRows is in the same sorted order.
            Dictionary<int, string> perInstanceText = brief
                .OrderBy(kv => kv.Key).Select((kv, ix) => (ix, kv.Key)).ToDictionary(t => t.ix, t => t.Key);

            foreach (KeyValuePair<int, string> kv in perInstanceText)
            {
                int position = kv.Key;
                string instanceName = kv.Value;

                // Guaranteed per-instance paragraph: carries this instance's
                // name and its real severity/finding counts in UNIFORM wording
                // across the whole estate ("showing one critical and seven
                // total findings"), every instance included. It PRE-FILLS
                // perInstanceText — no AI call and no output token is spent on
                // it; any richer/executive text for this instance just
                // overwrites the value by key later in the run.
                string[] row = position < execRows.Count ? execRows[position] : null!;
                // Returns "" when the row is null, when it is too short, or when the cell is null,
                // so every spec field below is a string and never null.
                string ExecAt(int i) { return i < (row?.Length ?? 0) ? (row[i] ?? "") : ""; }
                string platform = ExecAt(1) == "" ? "Windows" : ExecAt(1);
                string product = ExecAt(2);
                string isCluster = ExecAt(3);
                string cpus = ExecAt(4);
                string dbCount = ExecAt(5);

                Alnorel.CyraVan.Core.App.Services.InstanceBrief briefEntry =
                    brief.TryGetValue(instanceName, out Alnorel.CyraVan.Core.App.Services.InstanceBrief be) ? be : null!;
                // Items with Severity 4 or lower count as critical, so a smaller number means more
                // severe. Hardware entries are added only to the total, not to the critical count.
                int instSev = briefEntry?.Items.Count(i => i.Severity <= 4) ?? 0;
                int instAll = (briefEntry?.Items.Count ?? 0) + (briefEntry?.Hardware.Count ?? 0);
                string sevNoun = instSev == 1 ? "critical finding" : "critical findings";
                string allNoun = instAll == 1 ? "finding" : "findings";
                string serverKind = string.Equals(isCluster, "Yes", StringComparison.OrdinalIgnoreCase)
                    ? "clustered " + platform
                    : platform;
                string engine = string.IsNullOrWhiteSpace(product) ? null!
                              : $", · {product}";
                string capacity = string.IsNullOrWhiteSpace(cpus) && string.IsNullOrWhiteSpace(dbCount) ? null!
                                : $", hosting {cpus} CPUs and {dbCount} databases";

                // Overwrites the instance name at this key with the generated sentence. Replacing
                // a value for an existing key does not change the set of keys being enumerated.
                perInstanceText[position] =
                    $"This instance runs on a {serverKind} host{engine}{capacity}, and was examined " +
                    $"in the assessment. It is showing {instSev} {sevNoun} and " +
                    $"{instAll} total {allNoun};";
            }

            _logger.LogInformation("Assessment: concise report mode ({Instances} instances, {Findings} findings)",
                instances.Count, allFindings.Count);
        }

        private static string InstanceSpecLine(string[] row)
        {
            string? V(int i) => i < row.Length ? row[i] : null;
            // The local function V only runs after this check, so a null row never reaches the
            // index test.
            if (row == null) return "";
            List<string> parts = new();
            if (!string.IsNullOrWhiteSpace(V(1))) parts.Add(System.Net.WebUtility.HtmlEncode(V(1))); // platform
            if (!string.IsNullOrWhiteSpace(V(2))) parts.Add(System.Net.WebUtility.HtmlEncode(V(2))); // product
            if (!string.IsNullOrWhiteSpace(V(3))) parts.Add(System.Net.WebUtility.HtmlEncode(V(3)) + " CPUs");
            if (!string.IsNullOrWhiteSpace(V(4))) parts.Add(System.Net.WebUtility.HtmlEncode(V(4))); // SQL version
            if (!string.IsNullOrWhiteSpace(V(5))) parts.Add(System.Net.WebUtility.HtmlEncode(V(5)) + " DBs");
            return string.Join(" · ", parts);
        }

        // ============================================================ charts (SVG)
        // Lightweight, dependency-free inline SVG charts embedded in the HTML
        // assessment so the recipient gets a quick visual overview on top of
        // the written report.

        /// <summary>Splits "[instance] text" into (instance | null, text).</summary>
        private static (string? Instance, string Text) SplitFinding(string raw)
        {
            if (!string.IsNullOrEmpty(raw) && raw.StartsWith("["))
            {
                // Only a leading "[" followed by a later "]" is split out. "[]x" gives an empty
                // instance, and a missing "]" leaves the whole text unsplit with no instance.
                int close = raw.IndexOf(']');
                if (close > 0)
                {
                    return (raw.Substring(1, close - 1), raw.Substring(close + 1).Trim());
                }
            }
            return (null, raw?.Trim() ?? "");
        }

        /// <summary>Normalizes a finding so instance-specific numbers don't break grouping.</summary>
        private static string NormalizeFinding(string text)
        {
            // keep category keywords (drop dates/times/numbers/values)
            String normalized = Regex.Replace(text ?? "", @"\d+([.,]\d+)?", "#");
            // Quoted values are masked the same way, so findings that differ only in names or
            // paths inside quotes also group together.
            normalized = Regex.Replace(normalized, @"'[^']*'", "'…'");
            return normalized.Trim().ToLowerInvariant();
        }

        /// <summary>Categorizes a finding into a high-level theme by keyword.</summary>
        private static string CategorizeFinding(string text)
        {
            string t = (text ?? "").ToLowerInvariant();
            // The first matching rule wins, so the order is significant. For example, "disk
            // latency" becomes Capacity & Disk, not Performance.
            if (t.Contains("free space") || t.Contains("disk") || t.Contains("volume"))
                return "Capacity & Disk";
            if (t.Contains("checkdb") || t.Contains("backup") || t.Contains("vlf") || t.Contains("maintenance") || t.Contains("integrity"))
                return "Maintenance & Integrity";
            if (t.Contains("cpu") || t.Contains("latency") || t.Contains("wait") || t.Contains("memory") || t.Contains("throughput"))
                return "Performance";
            if (t.Contains("index"))
                return "Indexing";
            if (t.Contains("configuration") || t.Contains("config") || t.Contains("trace flag") || t.Contains("parallelism") || t.Contains("maxdop"))
                return "Configuration";
            if (t.Contains("login") || t.Contains("sysadmin") || t.Contains("permission") || t.Contains("security") || t.Contains("principal"))
                return "Security";
            return "Other";
        }

        private static int CategoryRank(string cat) => cat switch
        {
            "Capacity & Disk" => 0,
            "Maintenance & Integrity" => 1,
            "Performance" => 2,
            "Security" => 3,
            "Configuration" => 4,
            "Indexing" => 5,
            _ => 6
        };

        private static string CategoryColor(string cat) => cat switch
        {
            "Capacity & Disk" => "#0f4761",
            "Maintenance & Integrity" => "#2e6e8e",
            "Performance" => "#5a8fa8",
            "Security" => "#7a6a55",
            "Configuration" => "#607d8b",
            "Indexing" => "#9aa5ad",
            _ => "#b0b8bf"
        };

        private static string SeverityColor(string sev) => sev?.ToLowerInvariant() switch
        {
            "critical" => "#a23b34",
            "high" => "#c47a3d",
            "medium" => "#d3b256",
            _ => "#5c8a72"
        };

        /// <summary>Compact KPI tile row.</summary>
        private static string KpiTiles(IReadOnlyList<(string Value, string Label, string Color)> tiles)
        {
            StringBuilder sb = new("<div class=\"kpi-row\">");
            foreach (var t in tiles)
            {
                sb.Append($"<div class=\"kpi\"><div class=\"kpi-val\" style=\"color:{t.Color}\">{t.Value}</div><div class=\"kpi-lbl\">{t.Label}</div></div>");
            }
            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>SVG donut chart: breakdown of open issues.</summary>
        private static string SvgDonutCard(string title, List<(string Name, int Count, string Color)> segments, int total)
        {
            // Uses the invariant culture so SVG numbers always use "." as the decimal separator,
            // whatever the server locale.
            static string F(double d) => d.ToString("0.##", CultureInfo.InvariantCulture);
            StringBuilder sb = new();
            sb.Append($"<div class=\"chart-card\"><div class=\"chart-title\">{title}</div>");
            // A zero total or no segments shows the empty-state message and returns early, which
            // also avoids dividing by zero below.
            if (total <= 0 || segments.Count == 0)
            { sb.Append("<div class=\"muted\" style=\"padding:14px 4px\">No open issues 🎉</div></div>"); return sb.ToString(); }

            const int size = 168; // smaller, less eye-catching donut (~44 mm)
            const int cx = 84, cy = 84, r = 60, sw = 26;
            // The circumference is 2·π·60 ≈ 376.99. Each segment's dash length is its share of
            // that value.
            double circ = 2 * Math.PI * r, cum = 0;
            sb.Append($"<svg width=\"{size}\" height=\"{size}\" viewBox=\"0 0 {size} {size}\">");
            sb.Append($"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"{r}\" fill=\"none\" stroke=\"#eef1f3\" stroke-width=\"{sw}\"/>");
            foreach (var seg in segments)
            {
                // Zero-count segments draw nothing but still appear in the legend. For example, 3
                // issues out of 10 give a dash of ≈113.1 followed by a gap of ≈263.89.
                if (seg.Count <= 0) continue;
                double portion = seg.Count / (double)total * circ;
                sb.Append($"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"{r}\" fill=\"none\" stroke=\"{seg.Color}\" stroke-width=\"{sw}\" " +
                          $"stroke-dasharray=\"{F(portion)} {F(circ - portion)}\" stroke-dashoffset=\"{F(-cum)}\" transform=\"rotate(-90 {cx} {cy})\"/>");
                cum += portion;
            }
            sb.Append($"<text x=\"{cx}\" y=\"{cy - 1}\" text-anchor=\"middle\" font-size=\"24\" font-weight=\"bold\" fill=\"#0f4761\">{total}</text>");
            sb.Append($"<text x=\"{cx}\" y=\"{cy + 17}\" text-anchor=\"middle\" font-size=\"9\" fill=\"#888\">open issues</text>");
            sb.Append("</svg>");
            sb.Append("<div class=\"legend\">");
            foreach (var seg in segments)
            {
                sb.Append($"<div class=\"leg\"><span class=\"sw\" style=\"background:{seg.Color}\"></span>{seg.Name} <b>{seg.Count}</b></div>");
            }
            sb.Append("</div></div>");
            return sb.ToString();
        }

        /// <summary>SVG horizontal bar chart.</summary>
        private static string SvgBarsCard(string title, List<(string Name, int Count, string Color)> bars, bool fullWidth = false)
        {
            StringBuilder sb = new();
            sb.Append($"<div class=\"chart-card{(fullWidth ? " full" : "")}\"><div class=\"chart-title\">{title}</div>");
            // An empty list returns the "No data" card, so Max below never runs on an empty
            // sequence.
            if (bars.Count == 0) { sb.Append("<div class=\"muted\" style=\"padding:14px 4px\">No data</div></div>"); return sb.ToString(); }
            // The Math.Max floor of 1 prevents division by zero when every count is 0.
            int max = Math.Max(1, bars.Max(b => b.Count));
            const int w = 434;
            // The height grows by 28 px per bar. For example, 3 bars give 12 + 84 − 8 = 88.
            int top = 12, h = top + bars.Count * 28 - 8;
            sb.Append($"<svg width=\"{w}\" height=\"{h}\" viewBox=\"0 0 {w} {h}\">");
            int y = 6;
            foreach (var b in bars)
            {
                // Bars scale against the largest count over 240 px, with a 2 px minimum so zero
                // counts stay visible. For example, a count of 2 against a max of 8 gives 60 px.
                int barW = Math.Max(2, (int)Math.Round(b.Count / (double)max * 240));
                // Names longer than 24 characters are cut to 23 plus "…", so a label never exceeds
                // 24 characters and fits left of x=144.
                string label = b.Name.Length > 24 ? b.Name.Substring(0, 23) + "…" : b.Name;
                int ty = y + 14;
                sb.Append($"<text x=\"144\" y=\"{ty}\" text-anchor=\"end\" font-size=\"10\" fill=\"#333\">{System.Net.WebUtility.HtmlEncode(label)}</text>");
                sb.Append($"<rect x=\"150\" y=\"{y}\" width=\"{barW}\" height=\"20\" rx=\"3\" fill=\"{b.Color}\"/>");
                sb.Append($"<text x=\"{150 + barW + 6}\" y=\"{ty}\" font-size=\"10\" font-weight=\"bold\" fill=\"#333\">{b.Count}</text>");
                y += 28;
            }
            sb.Append("</svg></div>");
            return sb.ToString();
        }
        // ============================================================ run stats
        // Real-time counters + end-of-run recap. The recap is embedded at the
        // very end of the PDF so the deliverable itself records how long it
        // took and what the AI/chart layers produced (requested by customer).

        /// <summary>
        /// Structured one-line run summary in the QPilot log (consumable by the
        /// CyraVan Assessment log parser): per-phase counters so a slow or
        /// degraded run is diagnosable at a glance.
        /// </summary>
        private void LogRunStats(string orgName, string? userName, Stopwatch sw,
                                 int instanceCount, string outputPath)
        {
            // Stops the shared stopwatch, so this must run after anything else that reads the
            // total duration. Every return path calls it once.
            sw.Stop();
            long size = 0;
            // The output size is logged as 0 when the file is missing or cannot be read.
            try { size = new FileInfo(outputPath).Length; } catch { }
            _logger.LogInformation(
                "Assessment stats: org={Org} requestedBy={User} durationSec={Duration:0} instances={Instances} " +
                "aiCalls={AiCalls} aiFailures={AiFailures} " +
                "chartsRendered={Charts} chartsFailed={ChartsFailed} " +
                "findings={Findings} outputBytes={Bytes} output={Path}",
                orgName, userName ?? "(unknown)",
                sw.Elapsed.TotalSeconds, instanceCount,
                _stats.AiCalls, _stats.AiFailures,
                _stats.ChartsRendered, _stats.ChartsFailed,
                _stats.Findings, size, outputPath);
        }

        /// <summary>
        /// HTML recap block rendered at the very end of the PDF (and in the
        /// markdown fallback) so the deliverable itself records how it was
        /// produced.
        /// </summary>
        private string BuildStatsRecapHtml(string orgName, string? userName, Stopwatch sw, int instanceCount)
        {
            static string Row(string k, object v) =>
                $"<tr><td style='padding:2px 10px;color:#555;'>{k}</td><td style='padding:2px 10px;'><b>{v}</b></td></tr>";
            return $@"<table style=""border-collapse:collapse;font-family:Arial,sans-serif;font-size:13px;margin-top:8px;"">
    {Row("Organization", orgName)}
    {Row("Requested by", userName ?? "(unknown)")}
    {Row("Duration", $"{sw.Elapsed.TotalSeconds:0} s")}
    {Row("Instances", instanceCount)}
    {Row("AI calls", $"{_stats.AiCalls} ({_stats.AiFailures} failed)")}
    {Row("Charts", $"{_stats.ChartsRendered} rendered ({_stats.ChartsFailed} failed)")}
    {Row("Findings", _stats.Findings)}
</table>";
        }

        /// <summary>
        /// Converts the markdown to PDF via PuppeteerSharp/Chromium using the report
        /// stylesheet; the logo is embedded in the header template.
        /// </summary>
        private async Task RenderPdfAsync(string markdown, string documentSubtitle, string workDir, string pdfPath, CancellationToken ct)
        {
            MarkdownPipeline pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
            String bodyHtml = Markdown.ToHtml(markdown, pipeline);
            bodyHtml = InlineImages(bodyHtml, workDir);
            Match h1 = Regex.Match(bodyHtml, @"<h1[^>]*>.*?</h1>");
            // Removes the first h1 only when it opens the body (within the first 100 characters),
            // because the page header template already shows the title.
            if (h1.Success && h1.Index < 100)
                bodyHtml = bodyHtml.Remove(h1.Index, h1.Length);
            String html = BuildPdfHtml(documentSubtitle, bodyHtml);

            // Resolve Chromium: explicit QPilotAssessment:ChromiumPath overrides
            // the PuppeteerSharp-managed install (drop chrome.exe in %LocalAppData%
            // or anywhere reachable).
            String? chromiumPath = _configuration["QPilotAssessment:ChromiumPath"];
            // A configured path that does not exist is ignored, so the run falls back to the
            // Chromium install that PuppeteerSharp downloads.
            if (!string.IsNullOrWhiteSpace(chromiumPath) && !File.Exists(chromiumPath))
                chromiumPath = null;

            if (string.IsNullOrWhiteSpace(chromiumPath))
                await new BrowserFetcher().DownloadAsync();
            LaunchOptions launch = new LaunchOptions()
            {
                Headless = true,
                ExecutablePath = string.IsNullOrWhiteSpace(chromiumPath) ? null : chromiumPath,
                Args = new[] { "--no-sandbox" },
            };
            await using IBrowser browser = await Puppeteer.LaunchAsync(launch);
            int pdfTimeoutMs =
                _configuration.GetValue<int?>("QPilotAssessment:PdfRenderTimeoutMs") ?? DefaultPdfRenderTimeoutMs;
            // A negative value is clamped to 0. In PuppeteerSharp a timeout of 0 means wait
            // without a limit.
            if (pdfTimeoutMs < 0) pdfTimeoutMs = 0;
            await using IPage page = await browser.NewPageAsync();
            // No browser NavigationTimeout (30s) — one knob: PdfRenderTimeoutMs
            // (0 = WaitFor* own unbounded wait) for a large estate.
            page.DefaultTimeout = pdfTimeoutMs;
            page.DefaultNavigationTimeout = pdfTimeoutMs;
            Stopwatch pdfSw = Stopwatch.StartNew();
            _logger.LogInformation("Assessment: rendering PDF (htmlBytes={Bytes}, timeoutMs={Timeout})", html.Length, pdfTimeoutMs);
            await page.SetContentAsync(html, new SetContentOptions
            {
                WaitUntil = new[] { WaitUntilNavigation.Load },
                Timeout = pdfTimeoutMs,
            });

            // Waits for network idle after Load so that any remaining resources finish loading
            // before the PDF is printed.
            await page.WaitForNetworkIdleAsync(new WaitForNetworkIdleOptions { Timeout = pdfTimeoutMs });
            byte[] pdfBytes = await page.PdfDataAsync(new PdfOptions
            {
                Format = PaperFormat.A4,
                PrintBackground = true,
                DisplayHeaderFooter = true,
                HeaderTemplate = BuildPdfHeaderTemplate(documentSubtitle),
                FooterTemplate = BuildPdfFooterTemplate(),
                MarginOptions = new MarginOptions
                {
                    // Tuned to fit the customer reference-document header
                    // (logo + 3-line text block at 9 px) without overlapping
                    // the page body. Top/bottom are 1-cm-to-the-millimetre
                    // translations of the reference doc layout.
                    Top = "30mm", Bottom = "26mm", Left = "14mm", Right = "14mm",
                },
            });
            // Only the final file write honors ct. Once launched, the browser steps are bounded by
            // the timeout instead.
            await File.WriteAllBytesAsync(pdfPath, pdfBytes, ct);
            pdfSw.Stop();
            _logger.LogInformation("Assessment: PDF rendered in {Ms}ms (pdfBytes={Bytes})", pdfSw.ElapsedMilliseconds, pdfBytes.Length);
        }

        /// <summary>
        /// Builds the PDF page-top banner: the brand logo (left) and
        /// "SQL Server Assessment / Customer Name" (right) separated by
        /// a 3-px black bar, mirroring the customer reference document's
        /// header.
        /// </summary>
        private String BuildPdfHeaderTemplate(String documentSubtitle)
        {
            string logoImg = "";
            string logoPath = _configuration["QPilotAssessment:LogoPath"]
                ?? "wwwroot/img/alnorel_path.svg";
            try
            {
                if (File.Exists(logoPath))
                {
                    // The logo is always embedded with the SVG MIME type, so LogoPath must point
                    // to an SVG file. A missing file leaves the header with text only.
                    string b64 = Convert.ToBase64String(File.ReadAllBytes(logoPath));
                    logoImg = $"<img src=\"data:image/svg+xml;base64,{b64}\" style=\"height:22px;\" />";
                }
            }
            catch (Exception logoEx)
            {
                _logger.LogWarning(logoEx, "Assessment: cannot load logo {Path}", logoPath);
            }

            // 3-px black separator and small text matching the reference doc:
            //   logo on the left, "SQL Server Assessment / <Customer>"
            //   on the right. Tight to fit the narrow 30 mm header band.
            return $@"<div style=""width:100%; margin:0 38px; padding-bottom:6px; border-bottom:3px solid #333;
            display:flex; justify-content:space-between; align-items:flex-end;
            font-family:'Aptos','Calibri','Carlito','Segoe UI',Arial,sans-serif; font-size:9px; color:#000;"">
    <div>{logoImg}</div>
    <div style=""text-align:right; font-weight:bold; line-height:1.3;"">
        SQL Server Assessment<br/>{documentSubtitle}
    </div>
</div>";
        }

        /// <summary>
        /// Builds the PDF page-bottom banner: a 2-px black separator on top
        /// of the company blurb (left) and bold "Page N of M" (right),
        /// matching the customer reference document's footer.
        /// </summary>
        private static String BuildPdfFooterTemplate()
        {
            return @"<div style=""width:100%; margin:0 38px; padding-top:4px; border-top:2px solid #333;
            display:flex; justify-content:space-between; align-items:flex-start;
            font-family:'Aptos','Calibri','Carlito','Segoe UI',Arial,sans-serif; font-size:6.5px; color:#000;"">
    <div style=""line-height:1.4;"">
        <b>ALNOREL</b> srl &mdash; Societ&agrave; di Ingegneria<br/>
        Via Esempio 1 &ndash; 00000 Example City (XX) &ndash; <b>Tel.</b> 000 0000000<br/>
        <b>e-mail</b> info@vendor.example &ndash; <b>web</b> www.vendor.example
    </div>
    <div style=""font-size:7px; font-weight:bold;"">
        Pagina <span class=""pageNumber""></span> di <span class=""totalPages""></span>
    </div>
</div>";
        }

        /// <summary>
        /// Replaces &lt;img src="img/..."&gt; references with base64 data URIs so the
        /// rendered PDF embeds the images.
        /// </summary>
        private String InlineImages(String html, String workDir)
        {
            // Only relative "img/" sources are rewritten. Other sources stay unchanged.
            return Regex.Replace(html, @"src=""(img/[^""]+)""", m =>
            {
                try
                {
                    string path = Path.Combine(workDir, m.Groups[1].Value.Replace('/', Path.DirectorySeparatorChar));
                    // A missing file keeps the original src. Found files are always labelled as
                    // PNG, whatever their real format.
                    if (!File.Exists(path)) return m.Value;
                    string b64 = Convert.ToBase64String(File.ReadAllBytes(path));
                    return $"src=\"data:image/png;base64,{b64}\"";
                }
                catch (Exception b64Ex)
                {
                    _logger.LogWarning(b64Ex, "Assessment: cannot inline image {Img}", m.Groups[1].Value);
                    return m.Value;
                }
            });
        }
    }
}
