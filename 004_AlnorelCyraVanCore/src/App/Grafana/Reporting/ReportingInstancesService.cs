/*
 * Builds one JSON array string of SQL instance rows for a set of organizations. The email-based
 * overload looks up the user's organizations, passes them through ReportingOrgs.Filter, optionally
 * narrows them by the caller's filter list and then hands them to the collection overload. That
 * overload queries every organization through the repository at the same time, merges all rows and
 * sorts them by status order, organization name and instance name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.Compliance;
using Microsoft.Extensions.Logging;

namespace Alnorel.CyraVan.Core.App.Grafana.Reporting
{
    /// <summary>
    /// SQL instances inventory across every organization the caller can see (/instances/data).
    /// </summary>
    public sealed class ReportingInstancesService : IReportingInstancesService
    {
        private readonly IOrganizationsRepository _orgsRepo;
        private readonly IReportingInstancesRepository _repo;
        private readonly ILogger<ReportingInstancesService> _logger;

        public ReportingInstancesService(IOrganizationsRepository orgsRepo, IReportingInstancesRepository repo, ILogger<ReportingInstancesService> logger)
        {
            _orgsRepo = orgsRepo ?? throw new ArgumentNullException(nameof(orgsRepo));
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<string> GetInstancesAsync(string userEmail, DateTime fromUtc, DateTime toUtc, IReadOnlyCollection<string> orgFilter = null, CancellationToken cancellationToken = default)
        {
            // A whitespace-only email is rejected the same way as null, with
            // ArgumentNullException.
            if (String.IsNullOrWhiteSpace(userEmail)) throw new ArgumentNullException(nameof(userEmail));

            List<Organization> orgs = ReportingOrgs.Filter(await _orgsRepo.GetOrganizationsByUserEmailAsync(userEmail));
            // A null or empty filter, or one containing "*", keeps every organization. Otherwise
            // an entry keeps an organization when it equals the id text or the name, ignoring
            // case, so ["acme"] keeps an organization named "Acme"; entries that match nothing are
            // ignored.
            if (orgFilter != null && orgFilter.Count > 0 && !orgFilter.Contains("*"))
                orgs = orgs.Where(o => orgFilter.Any(f => f.Equals(o.Id.ToString(), StringComparison.OrdinalIgnoreCase) || f.Equals(o.Name, StringComparison.OrdinalIgnoreCase))).ToList();

            _logger.LogInformation("Multi-org instances: user={UserEmail} orgs={OrgCount}", userEmail, orgs.Count);
            return await GetInstancesAsync(orgs, fromUtc, toUtc, cancellationToken);
        }

        public async Task<string> GetInstancesAsync(IReadOnlyCollection<Organization> orgs, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // All repository calls start before any is awaited, and the exception of any faulted
            // call propagates out of this await.
            List<JsonObject>[] perOrg = await Task.WhenAll(orgs.Select(o => _repo.GetOrgInstancesAsync(o, fromUtc, toUtc, cancellationToken)));
            sw.Stop();
            _logger.LogInformation("Multi-org instances: orgs={OrgCount} total {Ms} ms", orgs.Count, sw.ElapsedMilliseconds);

            // Rows are expected to carry "status", "organization" and "sql_instance" keys, which
            // drive this three-level ordering.
            IEnumerable<JsonObject> all = perOrg.SelectMany(rows => rows)
                .OrderBy(row => InstanceStatus.SortOrder((string)row["status"]))
                .ThenBy(row => (string)row["organization"])
                .ThenBy(row => (string)row["sql_instance"]);

            JsonArray array = new JsonArray();
            foreach (JsonObject row in all) array.Add(row);
            // An empty organization list produces "[]".
            return array.ToJsonString();
        }
    }
}
