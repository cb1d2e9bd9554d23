/*
 * Declares an async InfluxQL query run for a user email that returns its result as a string.
 */
using System.Text.Json;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Grafana
{
    public interface IGrafanaService
    {
        Task<string> QueryAsync(string userEmail, string influxQl, string epoch, CancellationToken cancellationToken = default, bool currentOrgOnly = false);
    }
}
