/*
 * Reads the organization's dbo.Servers list together with each server's newest compliance snapshot
 * inside the requested window, then turns every server into one JSON report row through ToRow.
 * ToRow hands the snapshot age to InstanceStatus for the grade and the "since" label. Each
 * organization query gets its own 20 s budget, linked to the caller's token. A timeout or query
 * failure is logged and ends the call with whatever rows were built. A cancellation from the
 * caller is not caught here and reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using Alnorel.CyraVan.Core.Compliance;
using Microsoft.Extensions.Logging;

namespace Alnorel.CyraVan.Core.App.Grafana.Reporting
{
    /// <summary>
    /// The SQL instances of one organization with their Online/Offline grade. The last snapshot of
    /// an instance is the latest compliance.qDatabaseInfo row it wrote inside the window; its age is
    /// measured at the end of the window.
    /// </summary>
    internal sealed class ReportingInstancesRepository : IReportingInstancesRepository
    {
        /// <summary>
        /// Used both as the linked token's delay and as the command timeout in seconds, so either
        /// one stops a slow organization after 20 s.
        /// </summary>
        private static readonly TimeSpan PerOrgTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// qDatabaseInfo writes the instance with ':' where dbo.Servers has '\', so REPLACE turns
        /// "HOST:INST" into "HOST\INST" before the comparison. OUTER APPLY keeps servers that have
        /// no snapshot in the window; MAX over no rows then gives a NULL last_time. Both window
        /// bounds are inclusive.
        /// </summary>
        private const string Sql = @"
SELECT s.[server_name]     AS ServerName
      ,s.[enabled]         AS Enabled
      ,s.[azure_pool]      AS AzurePool
      ,s.[engine_edition]  AS EngineEdition
      ,s.[product_version] AS ProductVersion
      ,snap.[last_time]    AS LastSnapshotUtc
  FROM [dbo].[Servers] AS s
 OUTER APPLY (
       SELECT MAX(q.[time]) AS last_time
         FROM compliance.qDatabaseInfo AS q
        WHERE REPLACE(q.[sql_instance], ':', '\') = s.[server_name]
          AND q.[time] >= @fromUtc AND q.[time] <= @toUtc
 ) AS snap";

        private readonly ILogger<ReportingInstancesRepository> _logger;

        public ReportingInstancesRepository(ILogger<ReportingInstancesRepository> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// A failing or slow organization is logged and gives no rows, so the multi-org report
        /// still comes back for the others.
        /// </summary>
        public async Task<List<JsonObject>> GetOrgInstancesAsync(Organization org, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default)
        {
            List<JsonObject> rows = new List<JsonObject>();
            // Without connection info the result is an empty list, never null.
            if (org?.SqlConnectionInfo == null) return rows;

            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(PerOrgTimeout);
            try
            {
                await using SqlConnection conn = new SqlConnection(org.SqlConnectionInfo.ConnectionString);
                // Dapper opens the closed connection itself and binds @fromUtc and @toUtc from the
                // anonymous object's property names.
                IEnumerable<InstanceRow> instances = await conn.QueryAsync<InstanceRow>(new CommandDefinition(
                    Sql, new { fromUtc, toUtc }, commandTimeout: (int)PerOrgTimeout.TotalSeconds, cancellationToken: timeoutCts.Token));
                foreach (InstanceRow instance in instances)
                {
                    rows.Add(ToRow(org, instance, fromUtc, toUtc));
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached only when the 20 s timer fired while the caller's own token was still
                // live.
                _logger.LogWarning("Multi-org instances: org {Org} timed out after {Timeout}s", org.Name, PerOrgTimeout.TotalSeconds);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Rows already added before the failure stay in the returned list.
                _logger.LogWarning(ex, "Multi-org instances: query failed for org {Org}", org.Name);
            }
            return rows;
        }

        /// <summary>
        /// One report row: the grade comes from InstanceStatus, with the snapshot age in whole
        /// seconds before the end of the window (null when no snapshot landed in it).
        /// </summary>
        internal static JsonObject ToRow(Organization org, InstanceRow instance, DateTime fromUtc, DateTime toUtc)
        {
            // The cast truncates toward zero. For example, a window ending at 12:00:00 with a last
            // snapshot at 11:58:30.6 gives 89 s.
            long? ageSeconds = instance.LastSnapshotUtc.HasValue
                ? (long)(toUtc - instance.LastSnapshotUtc.Value).TotalSeconds
                : null;
            string status = InstanceStatus.Grade(instance.Enabled, ageSeconds);
            // sql_instance is turned back into the ':' form. SpecifyKind marks the stored time as
            // UTC without shifting it, so the Unix milliseconds are not moved by the local offset.
            // "since" also gets the window length, toUtc minus fromUtc.
            return new JsonObject
            {
                ["organization"] = org.Name,
                ["orgId"] = org.Id,
                ["sql_instance"] = instance.ServerName?.Replace('\\', ':'),
                ["status"] = status,
                ["since"] = InstanceStatus.SinceLabel(status, ageSeconds, toUtc - fromUtc),
                ["last_snapshot"] = instance.LastSnapshotUtc.HasValue
                    ? new DateTimeOffset(DateTime.SpecifyKind(instance.LastSnapshotUtc.Value, DateTimeKind.Utc)).ToUnixTimeMilliseconds()
                    : null,
                ["enabled"] = instance.Enabled,
                ["azure_pool"] = instance.AzurePool,
                ["engine_edition"] = instance.EngineEdition,
                ["product_version"] = instance.ProductVersion
            };
        }

        /// <summary>
        /// Dapper fills these properties by the column aliases in Sql, so a renamed alias leaves
        /// its property at its default.
        /// </summary>
        internal sealed class InstanceRow
        {
            public string? ServerName { get; set; }
            public bool Enabled { get; set; }
            public string? AzurePool { get; set; }
            public byte? EngineEdition { get; set; }
            public string? ProductVersion { get; set; }
            /// <summary>
            /// Null when the OUTER APPLY found no snapshot in the window; ToRow then passes a null
            /// age.
            /// </summary>
            public DateTime? LastSnapshotUtc { get; set; }
        }
    }
}
