/*
 * Declares a call that takes one SQL text and a list of Organizations and returns one string.
 */
using Alnorel.CyraVan.Core.Compliance;

namespace Alnorel.CyraVan.Core.App.Grafana.Reporting;

public interface IReportingSqlRepository
{
    Task<string> FanOutAsync(
            IReadOnlyList<Organization> organizations,
            string sql,
            CancellationToken cancellationToken = default);
}
