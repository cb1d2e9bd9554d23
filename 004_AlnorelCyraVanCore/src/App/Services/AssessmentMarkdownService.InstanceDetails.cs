/*
 * Builds the Instance Details section of an assessment report from query rows collected on the
 * InstanceContext and from the Influx "server-info" series. The values become a two-column
 * markdown table and the facts for a queued narrative. A summary row is also written to
 * ctx.ExecRow, so the call changes the context as well as returning text.
 */
using Alnorel.CyraVan.Core.Compliance;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Services;

public partial class AssessmentMarkdownService : IAssessmentMarkdownService
{
    /// <summary>
    /// Builds the <b>Instance Details</b> markdown section: a key/value table with the
    /// instance's version, edition, hardware sizing, paths, host and database count,
    /// followed by a queued narrative commenting on them.
    /// </summary>
    private async Task<string> BuildInstanceDetailsAsync(InstanceContext ctx, CancellationToken ct)
    {
        // Only the first row of each server-level query is read. The database query adds just its
        // row count, which is zero when none were collected.
        var serverProperties = Rows(ctx, "qServerProperties").FirstOrDefault();
        var hostInfo = Rows(ctx, "qHostInfo").FirstOrDefault();
        var databaseCount = Rows(ctx, "qDatabaseInfo").Count;

        // Only the first server-info point is used: its fields give the CPU count and memory, and
        // its tags give the hardware type and version description.
        var serverInfo = (await InfluxAsync(ctx, "server-info", ct)).FirstOrDefault();
        var cpuCount = InfluxVal(serverInfo, "cpu_count");
        var memory = FormatKbAsGib(InfluxVal(serverInfo, "server_memory"));
        var hardwareType = InfluxTag(serverInfo, "hardware_type");
        var versionDescription = InfluxTag(serverInfo, "sql_version_desc");

        // Labels must stay distinct because they become dictionary keys below. Version prefers the
        // first line of version_info, with the Influx description as the other candidate. The
        // level cell joins level and update, then trims, so "RTM" with no update gives "RTM".
        var rows = new List<string[]>
        {
            new[] { "Instance", ctx.Instance },
            new[]
            {
                "Version",
                FirstNonEmpty(new[]
                {
                    Str(serverProperties, "version_info")?.Split('\n', StringSplitOptions.None).FirstOrDefault(),
                    versionDescription
                })
            },
            new[] { "Version Number", Str(serverProperties, "product_version") },
            new[] { "Edition", Str(serverProperties, "edition") },
            new[] { "Product Level / Update", (Str(serverProperties, "product_level") + " " + Str(serverProperties, "product_update_level")).Trim() },
            new[] { "Collation", Str(serverProperties, "collation") },
            new[] { "Hardware Type", hardwareType },
            new[] { "Total Server CPUs", cpuCount },
            new[] { "Total Server Memory", memory },
            new[] { "Clustered / HADR", YesNo(Str(serverProperties, "is_clustered")) + " / " + YesNo(Str(serverProperties, "is_hadr_enabled")) },
            new[] { "Default Data Path", Str(serverProperties, "instance_default_data_path") },
            new[] { "Default Log Path", Str(serverProperties, "instance_default_log_path") },
            new[]
            {
                "Host",
                hostInfo == null
                    ? ""
                    : $"{Str(hostInfo, "host_platform")}, {Str(hostInfo, "host_distribution")} {Str(hostInfo, "host_release")}"
            },
            new[] { "Databases", databaseCount.ToString() }
        };

        // The fixed order is instance, version number, edition, CPUs, memory and database count,
        // then a dash.
        ctx.ExecRow = new[]
        {
            ctx.Instance,
            Str(serverProperties, "product_version"),
            Str(serverProperties, "edition"),
            cpuCount,
            memory,
            databaseCount.ToString(),
            "—"
        };

        // ToDictionary throws on a repeated label.
        var facts = new
        {
            Facts = rows.ToDictionary(p => p[0], p => p[1]),
            ProductLevel = Str(serverProperties, "product_level"),
            ProductUpdateLevel = Str(serverProperties, "product_update_level")
        };

        var sb = new StringBuilder();
        sb.AppendLine("## Instance Details");
        sb.AppendLine();
        // Both header cells are HTML comments, so the table renders with an empty header row.
        sb.AppendLine(MdTable(new[] { "<!-- -->", "<!-- -->" }, rows));
        sb.AppendLine();
        sb.AppendLine(QueueNarrative(ctx, "instance-details", "Instance Details (comment version/patch level, edition, hardware sizing)", facts));
        sb.AppendLine();
        return sb.ToString();
    }
}
