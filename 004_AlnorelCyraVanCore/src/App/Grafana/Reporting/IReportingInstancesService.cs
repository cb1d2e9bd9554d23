/*
 * Declares two ways to get an instances report as a string over a UTC window. One is driven by a
 * user email with an optional filter of organization names. The other takes an explicit
 * Organization collection.
 */
using Alnorel.CyraVan.Core.Compliance;

namespace Alnorel.CyraVan.Core.App.Grafana.Reporting;

public interface IReportingInstancesService
{
    Task<string> GetInstancesAsync(
            string userEmail,
            DateTime fromUtc,
            DateTime toUtc,
            IReadOnlyCollection<string>? orgFilter = null,
            CancellationToken cancellationToken = default);

    Task<string> GetInstancesAsync(
        IReadOnlyCollection<Organization> orgs,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default);
}
