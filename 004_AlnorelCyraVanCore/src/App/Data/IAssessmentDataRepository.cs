using Alnorel.CyraVan.Core.Compliance;

namespace Alnorel.CyraVan.Core.App.Data;

public interface IAssessmentDataRepository
{
    /// <summary>
    /// Rows come back as column-name to value dictionaries, so callers must not rely on a fixed
    /// shape.
    /// </summary>
    Task<List<Dictionary<string, object>>> GetComplianceTableAsync(string orgName, string tableName,
        CancellationToken cancellationToken = default);

    Task<List<Dictionary<string, object>>> GetOpenIssuesAsync(string orgName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Only enabled servers of the organization are listed.
    /// </summary>
    Task<List<string>> GetEnabledServerNamesAsync(string orgName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Maps instance name to SQL Server engine edition for the org's servers.
    /// </summary>
    Task<Dictionary<string, int>> GetEngineEditionsByInstanceAsync(string orgName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs an InfluxQL query for the organization and maps rows to compliance objects.
    /// </summary>
    Task<List<ComplianceObject>> GetInfluxRowsAsync(string orgName, string influxQl,
        CancellationToken cancellationToken = default);

    Task<Organization> GetOrganizationAsync(string orgName,
        CancellationToken cancellationToken = default);
}
