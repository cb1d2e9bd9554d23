/*
 * Declares one repository call that returns a list of JsonObject rows for one Organization over a
 * UTC from–to window.
 */
using Alnorel.CyraVan.Core.Compliance;
using System.Text.Json.Nodes;

namespace Alnorel.CyraVan.Core.App.Grafana.Reporting;

public interface IReportingInstancesRepository
{
    Task<List<JsonObject>> GetOrgInstancesAsync(
                Organization org,
                DateTime fromUtc,
                DateTime toUtc,
                CancellationToken cancellationToken = default);
}
