/*
 * Runs one InfluxQL query with an epoch setting across several organizations, returning either a
 * raw string or a detailed FanOutResult.
 */
using Alnorel.CyraVan.Core.Compliance;

namespace Alnorel.CyraVan.Core.App.Grafana;

public interface IGrafanaQueryRepository
{
    Task<string> FanOutQueryAsync(IReadOnlyList<Organization> organizations,
        string influxQl, string epoch, CancellationToken cancellationToken = default);

    Task<FanOutResult> FanOutQueryDetailedAsync(IReadOnlyList<Organization> organizations,
        string influxQl, string epoch, CancellationToken cancellationToken = default);
}
