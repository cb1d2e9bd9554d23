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

    /// <summary>
    /// The instance the per-instance reads are made for; the assessment sets it before each
    /// instance and clears it afterwards.
    /// </summary>
    string ControlInstance { get; set; }

    /// <summary>
    /// Compliance tables read for every instance, and those read only where AlwaysOn applies.
    /// </summary>
    IEnumerable<string> CoreQueryNames { get; }
    IEnumerable<string> AlwaysOnQueryNames { get; }

    /// <summary>
    /// Enabled instances of the organization, in the colon form ("HOST:INST").
    /// </summary>
    Task<IReadOnlyList<string>> GetInstancesNamesAsync(string orgName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Instances that have rows in the database inventory (compliance.qDatabaseInfo).
    /// </summary>
    Task<IReadOnlyList<string>> GetInstancesNamesWithDatabasesAsync(string orgName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Rows of one compliance table that belong to the given instance.
    /// </summary>
    Task<List<Dictionary<string, object>>> GetQueryResultAsync(string orgName, string name, string instance,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Databases of the instance seen in the monitoring store for each maintenance area.
    /// </summary>
    Task<List<string>> GetInfluxMaintananceCheckNamesAsync(string orgName, string instance);
    Task<List<string>> GetInfluxMaintananceBackupNamesAsync(string orgName, string instance);
    Task<List<string>> GetInfluxMaintananceAgentJobNamesAsync(string orgName, string instance);
    Task<List<string>> GetInfluxMaintananceLogNamesAsync(string orgName, string instance);
}
