/*
 * Builds the Markdown for the per-instance performance and environment sections: VLF counts, disk
 * space, RAM, CPU, wait statistics, disk I/O latency and missing indexes. Each method reads either
 * query result rows held in the InstanceContext (through Rows) or time-series results fetched with
 * InfluxAsync. It sorts and trims them, renders a table with MdTable, and records threshold
 * breaches in the shared ctx.Findings list. Each section ends with the Markdown returned by
 * QueueNarrative, which is passed a section key, a title and an anonymous digest object. When
 * there is no data, the sections built from query rows return an empty string, while the
 * time-series sections print an "unavailable" note instead.
 */
using System.Text;
using Alnorel.CyraVan.Core.Compliance;

namespace Alnorel.CyraVan.Core.App.Services;

/// <summary>Instance-level performance and environment sections of the assessment pack document.</summary>
public partial class AssessmentMarkdownService
{
    private async Task<string> VlfAsync(InstanceContext ctx, CancellationToken ct)
    {
        // Rows are sorted by VLF count, highest first, so rows[0] below is the worst database and
        // the Take(TopRows) table keeps the largest counts.
        List<Dictionary<string, object?>> rows = Rows(ctx, "qVLFInfo").OrderByDescending(v => ToLong(Str(v, "vlf_count"))).ToList();
        if (rows.Count == 0) return string.Empty;

        // The warning count covers every database, including those cut from the displayed table by
        // TopRows.
        List<Dictionary<string, object?>> bad = rows.Where(v => ToLong(Str(v, "vlf_count")) > VlfWarningThreshold).ToList();
        if (bad.Count > 0) ctx.Findings.Add($"{bad.Count} database(s) with more than {VlfWarningThreshold} VLFs");

        // Counts above VlfWarningThreshold are wrapped in ** so they render bold; others are
        // printed as plain numbers.
        List<string[]> table = rows.Take(TopRows).Select(v => { long n = ToLong(Str(v, "vlf_count")); return new[] { Str(v, "database_name"), n > VlfWarningThreshold ? $"**{n}**" : n.ToString() }; }).ToList();
        var digest = new { warningThreshold = VlfWarningThreshold, badDatabases = bad.Select(v => new { database = Str(v, "database_name"), vlfCount = ToLong(Str(v, "vlf_count")) }), worst = rows.Count > 0 ? new { database = Str(rows[0], "database_name"), vlfCount = ToLong(Str(rows[0], "vlf_count")) } : null };

        var sb = new StringBuilder();
        sb.AppendLine("### Virtual Log Files (VLF)");
        sb.AppendLine();
        sb.AppendLine(MdTable(new[] { "Database", "VLF Count" }, table));
        sb.AppendLine();
        sb.AppendLine(QueueNarrative(ctx, "vlf", "Virtual Log Files", digest));
        sb.AppendLine();
        return sb.ToString();
    }

    private async Task<string> DiskSpaceAsync(InstanceContext ctx, CancellationToken ct)
    {
        // Volumes are listed in the ordinal-independent default string order of their mount point.
        List<Dictionary<string, object?>> rows = Rows(ctx, "qVolumeInfo").OrderBy(v => Str(v, "volume_mount_point")).ToList();
        if (rows.Count == 0) return string.Empty;

        var table = new List<string[]>();
        var low = new List<object>();
        foreach (Dictionary<string, object?> v in rows)
        {
            double total = ToDouble(Str(v, "total_size_gb"));
            double available = ToDouble(Str(v, "available_size_gb"));
            // Free space as a percentage of the total, e.g. 40 GB available of 500 GB gives 8,
            // printed as "8%". A volume reporting zero total gets 0% rather than dividing by zero,
            // so it is flagged whenever DiskFreeWarningPercent is above zero.
            double pct = total > 0 ? (available / total) * 100.0 : 0.0;
            string pctCell = $"{pct:0.#}%";
            if (pct < DiskFreeWarningPercent)
            {
                pctCell = "**⚠️ " + pctCell + "**";
                // The digest keeps the rounded percentage and total size for each low volume, and
                // a finding is also recorded for that volume.
                low.Add(new { volume = Str(v, "volume_mount_point"), freePercent = Math.Round(pct, 1), totalGb = total });
                ctx.Findings.Add($"Volume {Str(v, "volume_mount_point")} at {pct:0.#}% free space");
            }
            table.Add(new[] { Str(v, "volume_mount_point"), Str(v, "logical_volume_name"), $"{total:0.#}", $"{available:0.#}", pctCell });
        }

        // Unlike the other digests, this one also carries IssueDigest(ctx), so it depends on
        // findings already added to ctx before this section is built.
        var digest = new { low_volumes = low, warningPercent = DiskFreeWarningPercent, issue_digest = IssueDigest(ctx) };

        var sb = new StringBuilder();
        sb.AppendLine("### Disk Space");
        sb.AppendLine();
        sb.AppendLine(MdTable(new[] { "Volume", "Name", "Total (GB)", "Available (GB)", "Free %" }, table));
        sb.AppendLine();
        sb.AppendLine(QueueNarrative(ctx, "disk-space", "Disk Space", digest));
        sb.AppendLine();
        return sb.ToString();
    }

    private async Task<string> RamAsync(InstanceContext ctx, CancellationToken ct)
    {
        // The "mem" values are converted with KbToGib, so they are treated as kilobytes. The
        // latest figure is simply the last value in the order InfluxSeries returns them.
        List<double> mem = InfluxSeries(await InfluxAsync(ctx, "memory", ct), "mem");
        var memStats = mem.Count > 0
            ? new { min_gib = Math.Round(KbToGib(mem.Min()), 1), max_gib = Math.Round(KbToGib(mem.Max()), 1), avg_gib = Math.Round(KbToGib(mem.Average()), 1), last_gib = Math.Round(KbToGib(mem.Last()), 1) }
            : null;

        // Databases are ordered by the buffer_pool_rank column ascending, so rank 1 comes first,
        // and capped at TopRows.
        List<Dictionary<string, object?>> dbRows = Rows(ctx, "qMemoryUsageByDatabase").OrderBy(r => ToLong(Str(r, "buffer_pool_rank"))).Take(TopRows).ToList();
        // Clerks are ordered by size_kb descending before the TopRows cut, so the table shows the
        // largest consumers.
        List<Dictionary<string, object?>> clerkRows = Rows(ctx, "qMemoryClerks").OrderByDescending(r => ToLong(Str(r, "size_kb"))).Take(TopRows).ToList();

        var sb = new StringBuilder();
        sb.AppendLine("### RAM Usage");
        sb.AppendLine();
        sb.AppendLine("#### Memory Usage");
        sb.AppendLine();
        // The chart and the statistics table are emitted only when the memory series has values;
        // otherwise a placeholder line replaces both.
        if (memStats != null) sb.Append(ChartsMd(ctx, "memory"));
        if (memStats != null) sb.AppendLine(MdTable(new[] { "Total Server Memory (7d)", "GiB" }, new List<string[]>
        {
            new[] { "Min", $"{memStats.min_gib}" }, new[] { "Max", $"{memStats.max_gib}" },
            new[] { "Average", $"{memStats.avg_gib}" }, new[] { "Latest", $"{memStats.last_gib}" },
        }));
        else sb.AppendLine("_Time-series data unavailable._");

        sb.AppendLine();
        sb.AppendLine("#### RAM Usage By Database");
        sb.AppendLine();
        sb.AppendLine(MdTable(new[] { "Rank", "Database", "Cached (MB)", "Buffer Pool %" }, dbRows.Select(r => new[] { Str(r, "buffer_pool_rank"), Str(r, "database_name"), Str(r, "cached_size_mb"), Str(r, "buffer_pool_percent") }).ToList()));

        sb.AppendLine();
        sb.AppendLine("#### RAM By Memory Clerk");
        sb.AppendLine();
        // Clerk size is converted from KB to MB, e.g. 2,097,152 KB becomes "2048".
        sb.AppendLine(MdTable(new[] { "Clerk", "Size (MB)" }, clerkRows.Select(r => new[] { Str(r, "clerk_type"), $"{ToLong(Str(r, "size_kb")) / 1024.0:0.#}" }).ToList()));
        sb.AppendLine();

        var digest = new
        {
            memory = memStats,
            topDatabases = dbRows.Select(r => new { database = Str(r, "database_name"), cachedMb = Str(r, "cached_size_mb"), bufferPoolPercent = Str(r, "buffer_pool_percent") }),
            memoryClerks = clerkRows.Select(r => new { clerk = Str(r, "clerk_type"), sizeMb = Math.Round(ToLong(Str(r, "size_kb")) / 1024.0, 1) }),
        };
        sb.AppendLine(QueueNarrative(ctx, "ram", "RAM Usage (memory trend, top consumers, clerks)", digest));
        sb.AppendLine();
        return sb.ToString();
    }

    private async Task<string> CpuAsync(InstanceContext ctx, CancellationToken ct)
    {
        List<double> cpu = InfluxSeries(await InfluxAsync(ctx, "cpu", ct), "cpu");
        // When the series is empty cpuStats is null, which suppresses both the chart and the 70%
        // average-usage finding.
        var cpuStats = cpu.Count > 0 ? new { avg_percent = Math.Round(cpu.Average(), 1), max_percent = Math.Round(cpu.Max(), 1), samples = cpu.Count } : null;
        // The finding fires only on the 7-day average; a single high peak alone does not add one.
        if (cpuStats != null && cpuStats.avg_percent > 70) ctx.Findings.Add($"Average CPU usage {cpuStats.avg_percent}% over the last 7 days");

        // NUMA nodes are all shown, ordered by numeric node_id, with no TopRows limit.
        List<Dictionary<string, object?>> numa = Rows(ctx, "qNUMAInfo").OrderBy(n => ToLong(Str(n, "node_id"))).ToList();
        List<Dictionary<string, object?>> dbRows = Rows(ctx, "qCpuUsageByDatabase").OrderBy(r => ToLong(Str(r, "cpu_rank"))).Take(TopRows).ToList();

        var sb = new StringBuilder();
        sb.AppendLine("### CPU Usage");
        sb.AppendLine();
        if (cpuStats != null) sb.Append(ChartsMd(ctx, "cpu"));
        sb.AppendLine(cpuStats != null ? $"Over the last 7 days the instance averaged **{cpuStats.avg_percent}%** CPU with a peak of **{cpuStats.max_percent}%**." : "_Time-series data unavailable._");
        sb.AppendLine();
        sb.AppendLine("#### NUMA Nodes");
        sb.AppendLine();
        sb.AppendLine(MdTable(new[] { "Node", "State", "Schedulers", "Active Workers", "Avg Load" }, numa.Select(n => new[] { Str(n, "node_id"), Str(n, "node_state_desc"), Str(n, "online_scheduler_count"), Str(n, "active_worker_count"), Str(n, "avg_load_balance") }).ToList()));

        sb.AppendLine();
        sb.AppendLine("#### CPU Usage by Database");
        sb.AppendLine();
        sb.AppendLine(MdTable(new[] { "Rank", "Database", "CPU Time (ms)", "CPU %" }, dbRows.Select(r => new[] { Str(r, "cpu_rank"), Str(r, "database_name"), Str(r, "cpu_time_ms"), Str(r, "cpu_percent") }).ToList()));
        sb.AppendLine();

        var digest = new
        {
            hostCpu = cpuStats,
            numaNodes = numa.Select(n => new { node = Str(n, "node_id"), schedulers = Str(n, "online_scheduler_count") }),
            topDatabases = dbRows.Select(r => new { database = Str(r, "database_name"), cpuPercent = Str(r, "cpu_percent") }),
        };
        sb.AppendLine(QueueNarrative(ctx, "cpu", "CPU Usage (trend, NUMA layout, top consumers)", digest));
        sb.AppendLine();
        return sb.ToString();
    }

    private async Task<string> WaitStatsAsync(InstanceContext ctx, CancellationToken ct)
    {
        // Rows without a wait_category or with zero or negative wait time are dropped before
        // sorting, so they affect neither the table nor the total.
        var waits = (await InfluxAsync(ctx, "waits", ct))
            .Select(r => new { category = InfluxTag(r, "wait_category"), ms = ToDouble(InfluxVal(r, "wait_time_ms")) })
            .Where(x => !string.IsNullOrEmpty(x.category) && x.ms > 0)
            .OrderByDescending(x => x.ms)
            .ToList();
        // The total includes every remaining category, not only those shown, so the displayed
        // percentages can add up to less than 100.
        double totalMs = waits.Sum(x => x.ms);
        // The table is capped at DefaultConciseModeInstanceThreshold rows. Milliseconds become
        // minutes, e.g. 3,600,000 ms shows as "60".
        List<string[]> table = waits.Take(DefaultConciseModeInstanceThreshold).Select(x => new[] { x.category, $"{x.ms / 1000.0 / 60.0:0.#}", totalMs > 0 ? $"{x.ms / totalMs * 100:0.#}%" : "" }).ToList();

        var sb = new StringBuilder();
        sb.AppendLine("### Wait Stats");
        sb.AppendLine();
        // The chart appears only when at least one category passed the filter.
        if (table.Count > 0) sb.Append(ChartsMd(ctx, "waits"));
        sb.AppendLine(table.Count > 0 ? MdTable(new[] { "Wait Category", "Wait Time (min, 7d)", "% of Total" }, table) : "_Time-series data unavailable._");
        sb.AppendLine();

        var digest = new
        {
            retentionDays = 7,
            waits = waits.Take(DefaultConciseModeInstanceThreshold).Select(x => new { category = x.category, waitMinutes = Math.Round(x.ms / 60000.0, 1), percentOfTotal = totalMs > 0 ? Math.Round(x.ms / totalMs * 100, 1) : 0 }),
        };
        sb.AppendLine(QueueNarrative(ctx, "waits", "Wait Stats (explain the top wait categories and what they imply)", digest));
        sb.AppendLine();
        return sb.ToString();
    }

    private async Task<string> DiskIoAsync(InstanceContext ctx, CancellationToken ct)
    {
        var latencyReads = await InfluxAsync(ctx, "latency-reads", ct);
        var latencyWrites = await InfluxAsync(ctx, "latency-writes", ct);
        var dr = await InfluxAsync(ctx, "throughput", ct);
        // Write latencies and throughput are keyed by DiskKey so they can be matched to each
        // read-latency row. ToDictionary throws if two rows produce the same key.
        var writesByVolumeType = latencyWrites.ToDictionary(DiskKey, r => ToDouble(InfluxVal(r, "lat")));
        var drByVolumeType = dr.ToDictionary(DiskKey, r => (readMb: ToDouble(InfluxVal(r, "rb")), writeMb: ToDouble(InfluxVal(r, "wb"))));
        // Seconds in the 7-day window, 604,800, used to turn the throughput totals into a
        // per-second average.
        const double windowSec = 7 * 24 * 3600.0;

        var tableRows = new List<string[]>();
        var digestRows = new List<object>();
        // Read-latency rows drive the loop, so a volume with only write or throughput data does
        // not appear.
        foreach (var re in latencyReads.OrderBy(r => InfluxTag(r, "volume_mount_point")))
        {
            string k = DiskKey(re);
            double readMs = ToDouble(InfluxVal(re, "lat"));
            // When no matching write row exists, TryGetValue leaves writeMs at 0, and the
            // throughput pair likewise defaults to (0, 0).
            writesByVolumeType.TryGetValue(k, out double writeMs);
            drByVolumeType.TryGetValue(k, out var thr);
            // A row is slow when either latency exceeds 20 ms, and then both figures are bolded.
            bool slow = readMs > 20 || writeMs > 20;
            if (slow) ctx.Findings.Add($"High disk latency on {InfluxTag(re, "volume_mount_point")} ({InfluxTag(re, "file_type")}): read {readMs:0.#} ms / write {writeMs:0.#} ms");
            // Throughput is divided by the window and by 1,048,576. For example, a total of
            // 634,178,764,800 gives "1" MB/s.
            tableRows.Add(new[] { InfluxTag(re, "volume_mount_point"), InfluxTag(re, "file_type"), slow ? $"**{readMs:0.#}**" : $"{readMs:0.#}", slow ? $"**{writeMs:0.#}**" : $"{writeMs:0.#}", $"{thr.readMb / windowSec / 1048576.0:0.##}", $"{thr.writeMb / windowSec / 1048576.0:0.##}" });
            digestRows.Add(new { volume = InfluxTag(re, "volume_mount_point"), fileType = InfluxTag(re, "file_type"), avgReadMs = Math.Round(readMs, 1), avgWriteMs = Math.Round(writeMs, 1) });
        }

        // The 20 ms threshold is repeated here as a literal, matching the check in the loop above.
        var digest = new { retentionDays = 7, latencies = digestRows, latencyWarningMs = 20 };

        var sb = new StringBuilder();
        sb.AppendLine("### Disk I/O");
        sb.AppendLine();
        if (tableRows.Count > 0) sb.Append(ChartsMd(ctx, "disk-io"));
        sb.AppendLine(tableRows.Count > 0 ? MdTable(new[] { "Volume", "File Type", "Avg Read Latency (ms)", "Avg Write Latency (ms)", "Avg Read MB/s", "Avg Write MB/s" }, tableRows) : "_Time-series data unavailable._");
        sb.AppendLine();
        sb.AppendLine(QueueNarrative(ctx, "disk-io", "Disk I/O (latencies and throughput per volume)", digest));
        sb.AppendLine();
        return sb.ToString();
    }

    private async Task<string> MissingIndexesAsync(InstanceContext ctx, CancellationToken ct)
    {
        List<Dictionary<string, object?>> rows = Rows(ctx, "qMissingIndexes");
        // An empty result marks missing indexes as a healthy area and omits the section entirely.
        if (rows.Count == 0)
        {
            ctx.HealthyAreas.Add("missing indexes");
            return string.Empty;
        }
        // Candidates are ranked by index_advantage, highest first, and trimmed to TopRows for the
        // table.
        List<Dictionary<string, object?>> top = rows.OrderByDescending(r => ToDouble(Str(r, "index_advantage"))).Take(TopRows).ToList();
        // The finding and the heading count all candidates, while the table lists only the top
        // ones.
        ctx.Findings.Add($"{rows.Count} candidate missing indexes reported by the engine");

        var sb = new StringBuilder();
        sb.AppendLine("### Missing Indexes");
        sb.AppendLine();
        sb.AppendLine($"The engine reports **{rows.Count}** candidate missing indexes; the top {top.Count} by advantage are listed below.");
        sb.AppendLine();
        sb.AppendLine(MdTable(new[] { "Table", "Equality", "Inequality", "Included", "Seeks", "Avg Impact %", "Advantage" }, top.Select(r => new[] { Str(r, "database_schema_table"), Str(r, "equality_columns"), Str(r, "inequality_columns"), Str(r, "included_columns"), Str(r, "user_seeks"), $"{ToDouble(Str(r, "avg_user_impact")):0.#}", $"{ToDouble(Str(r, "index_advantage")):0}" }).ToList()));
        sb.AppendLine();

        // The digest passes at most five of the displayed candidates on to the narrative.
        var digest = new { candidateCount = rows.Count, shownCount = top.Count, topByAdvantage = top.Take(5).Select(r => new { table = Str(r, "database_schema_table"), seeks = Str(r, "user_seeks"), avgImpact = Str(r, "avg_user_impact") }) };
        sb.AppendLine(QueueNarrative(ctx, "missing-indexes", "Missing Indexes (candidates are hints, advise validation before creation)", digest));
        sb.AppendLine();
        return sb.ToString();
    }
}
