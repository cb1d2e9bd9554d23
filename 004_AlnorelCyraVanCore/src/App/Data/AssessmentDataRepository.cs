/*
 * Loads an organization's record through a central connection string, then reads assessment inputs
 * from that organization's SQL Server database and its InfluxDB store. Every public data method
 * starts with LoadOrganizationAsync, so configuration is re-read and the organization is reloaded
 * on each call; only the process-wide container flag persists. SQL reads open a new connection per
 * call and map each row to a dictionary keyed by column name, with database nulls stored as null.
 * Several methods rewrite instance names from backslash to colon form, so those callers pass and
 * receive names like SRV01:INST.
 */
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Alnorel.CyraVan.Core.Compliance;
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Data;

internal class AssessmentDataRepository : IAssessmentDataRepository
{
    /// <summary>
    /// Read once per process; when set to "true", LoadOrganizationAsync prefers the
    /// mssql_cyravanapp_connection_string setting over DefaultConnection.
    /// </summary>
    private static readonly bool IsContainer = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";
    /// <summary>
    /// Only ASCII letters, digits and underscores pass, so a name that matches stays one identifier
    /// inside the bracketed [compliance].[name] text built below.
    /// </summary>
    private static readonly Regex SafeTableName = new("^[A-Za-z0-9_]+$", RegexOptions.Compiled);

    private readonly IConfiguration _configuration;
    private readonly ILogger<AssessmentDataRepository> _logger;

    public AssessmentDataRepository(IConfiguration configuration, ILogger<AssessmentDataRepository> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    public async Task<List<Dictionary<string, object?>>> GetComplianceTableAsync(string orgName, string tableName, CancellationToken cancellationToken = default)
    {
        // Null becomes an empty string, which the pattern rejects, so null, empty and names such
        // as dbo.x throw before any lookup or connection.
        if (!SafeTableName.IsMatch(tableName ?? string.Empty))
            throw new ArgumentException($"Invalid compliance table name '{tableName}'.", nameof(tableName));

        var org = await LoadOrganizationAsync(orgName, cancellationToken);

        var rows = new List<Dictionary<string, object?>>();
        await using var conn = new SqlConnection(org.SqlConnectionInfo.ConnectionString);
        await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT * FROM [compliance].[{tableName}]";

        // Only the query and the row reading are guarded; failures to load the organization or
        // open the connection still propagate. A SqlException here, such as a table missing from
        // this organization's database, is logged and yields an empty list, discarding any rows
        // already read.
        try
        {
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Case-insensitive keys let callers look up sql_instance whatever case the column
                // has; a repeated column name keeps the later value.
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var value = reader.GetValue(i);
                    row[reader.GetName(i)] = value == DBNull.Value ? null : value;
                }
                rows.Add(row);
            }
        }
        catch (SqlException ex)
        {
            _logger.LogWarning(ex, "Assessment: compliance table {Table} unavailable for org {Org}", tableName, orgName);
            return new List<Dictionary<string, object?>>();
        }

        return rows;
    }

    public async Task<List<Dictionary<string, object?>>> GetOpenIssuesAsync(string orgName, CancellationToken cancellationToken = default)
    {
        var org = await LoadOrganizationAsync(orgName, cancellationToken);

        var result = new List<Dictionary<string, object?>>();
        await using var conn = new SqlConnection(org.SqlConnectionInfo.ConnectionString);
        await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        // Open issues have no closed date and come newest first. Linked issues take their server
        // and database names from the evaluation result, and unlinked ones take them from the
        // issue; the left join keeps unlinked issues, with a null object_name.
        cmd.CommandText = @"SELECT i.[title]             AS title,
       i.[description]       AS description,
       i.[creation_date_utc] AS creation_date_utc,
       i.[severity]          AS severity,
       CASE WHEN i.[evaluationresult_id] IS NULL THEN i.server_name ELSE e.sql_instance END   AS server_name,
       CASE WHEN i.[evaluationresult_id] IS NULL THEN i.database_name ELSE e.database_name END AS database_name,
       e.object_name         AS object_name
  FROM [dbo].[Issues] i
  LEFT JOIN [dbo].[PolicyEvaluationResults] e ON e.evaluationresult_id = i.evaluationresult_id
 WHERE i.closed_date_utc IS NULL
 ORDER BY i.creation_date_utc DESC";

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var value = reader.GetValue(i);
                row[reader.GetName(i)] = value == DBNull.Value ? null : value;
            }
            result.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Names keep their stored backslash form; GetInstancesNamesAsync converts them.
    /// </summary>
    public async Task<List<string>> GetEnabledServerNamesAsync(string orgName, CancellationToken cancellationToken = default)
    {
        var org = await LoadOrganizationAsync(orgName, cancellationToken);

        var result = new List<string>();
        await using var conn = new SqlConnection(org.SqlConnectionInfo.ConnectionString);
        await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT [server_name] FROM [dbo].[Servers] WHERE [enabled] = 1 ORDER BY [server_name]";
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            result.Add(reader.GetString(0));
        }
        return result;
    }

    public async Task<Dictionary<string, int>> GetEngineEditionsByInstanceAsync(string orgName, CancellationToken cancellationToken = default)
    {
        var org = await LoadOrganizationAsync(orgName, cancellationToken);

        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        await using var conn = new SqlConnection(org.SqlConnectionInfo.ConnectionString);
        await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT [server_name],[engine_edition] FROM [dbo].[Servers] WHERE [enabled] = 1 AND [engine_edition] IS NOT NULL";
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // Keys go to colon form, so SQL01\INST becomes SQL01:INST. Because the indexer is
            // used, two rows that normalize to the same key, even ones differing only in case,
            // leave the later edition instead of throwing.
            result[reader.GetString(0).Replace("\\", ":")] = Convert.ToInt32(reader.GetValue(1));
        }
        return result;
    }

    public async Task<List<ComplianceObject>> GetInfluxRowsAsync(string orgName, string influxQl, CancellationToken cancellationToken = default)
    {
        var org = await LoadOrganizationAsync(orgName, cancellationToken);

        // Trace: attempt 1 fails with no cancellation pending, so the first handler logs, waits
        // two seconds and loops. If attempt 2 fails, the filter rejects it and the second handler
        // logs an error and returns an empty list. A failure while cancellation is already
        // requested skips the retry. Organization lookup errors occur before the loop and are not
        // caught.
        const int maxAttempts = 2;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                var influxDb = new InfluxDBDataSet(new InfluxConnectionInfo
                {
                    UserName = org.InfluxConnectionInfo.UserName,
                    Password = org.InfluxConnectionInfo.Password,
                    Scheme = org.InfluxConnectionInfo.Scheme,
                    DatabaseName = org.InfluxConnectionInfo.DatabaseName,
                    Port = org.InfluxConnectionInfo.Port,
                    ServerName = org.InfluxConnectionInfo.ServerName
                })
                {
                    Query = influxQl,
                    QueryName = "assessment"
                };
                return await influxDb.LoadData();
            }
            catch (Exception ex) when (attempt < maxAttempts && !cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Assessment: InfluxDB query failed for org {Org} (attempt {Attempt}/{Max}), retrying after backoff. InfluxQL: {Sql}",
                    orgName, attempt, maxAttempts, influxQl);
                // A cancelled wait breaks out of the loop, which is the only way to reach the
                // empty return after it.
                try { await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken); } catch (OperationCanceledException) { break; }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Assessment: InfluxDB query FAILED (final) for org {Org}. InfluxQL: {Sql}", orgName, influxQl);
                return new List<ComplianceObject>();
            }
        }
        return new List<ComplianceObject>();
    }

    public Task<Organization> GetOrganizationAsync(string orgName, CancellationToken cancellationToken = default) => LoadOrganizationAsync(orgName, cancellationToken);

    public string ControlInstance { get; set; } = null!;

    /// <summary>
    /// Each name fits the table-name pattern, so any of them can be passed to
    /// GetComplianceTableAsync or GetQueryResultAsync.
    /// </summary>
    public IEnumerable<string> CoreQueryNames { get; } = new[]
    {
        "qHostInfo", "qServerProperties", "qServerConfiguration", "qDatabaseInfo", "qVLFInfo", "qVolumeInfo",
        "qMemoryUsageByDatabase", "qMemoryClerks", "qNUMAInfo", "qCpuUsageByDatabase", "qIOUsageByDatabase",
        "qMissingIndexes", "qPossibleBadIndexes", "qAgentJobs", "qLastKnownCheckdb", "qServerPrincipals",
        "qServices", "qGlobalTraceFlags"
    };

    // No AlwaysOn compliance table is named anywhere in the product's code.
    public IEnumerable<string> AlwaysOnQueryNames { get; } = Array.Empty<string>();

    public async Task<IReadOnlyList<string>> GetInstancesNamesAsync(string orgName, CancellationToken cancellationToken = default)
        => (await GetEnabledServerNamesAsync(orgName, cancellationToken)).Select(s => s.Replace("\\", ":")).ToList();

    /// <summary>
    /// Rows SRV\A, srv:a and SRV\B give SRV:A, SRV:B. Values go to colon form, blanks are dropped,
    /// case-insensitive duplicates keep the first spelling seen, and the rest is sorted. An
    /// unavailable table gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetInstancesNamesWithDatabasesAsync(string orgName, CancellationToken cancellationToken = default)
        => (await GetComplianceTableAsync(orgName, "qDatabaseInfo", cancellationToken))
            .Select(r => r.TryGetValue("sql_instance", out var v) ? v?.ToString()?.Replace("\\", ":") : null)
            .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToList()!;

    /// <summary>
    /// The whole table is read and filtered in memory; instance must be in colon form to match, and
    /// rows lacking sql_instance are dropped.
    /// </summary>
    public async Task<List<Dictionary<string, object>>> GetQueryResultAsync(string orgName, string name, string instance, CancellationToken cancellationToken = default)
        => (await GetComplianceTableAsync(orgName, name, cancellationToken))
            .Where(r => r.TryGetValue("sql_instance", out var v) && string.Equals(v?.ToString()?.Replace("\\", ":"), instance, StringComparison.OrdinalIgnoreCase))
            .ToList()!;

    public Task<List<string>> GetInfluxMaintananceCheckNamesAsync(string orgName, string instance) => GetInfluxDatabaseNamesAsync(orgName, "checkdb", instance);
    public Task<List<string>> GetInfluxMaintananceBackupNamesAsync(string orgName, string instance) => GetInfluxDatabaseNamesAsync(orgName, "backup", instance);
    public Task<List<string>> GetInfluxMaintananceAgentJobNamesAsync(string orgName, string instance) => GetInfluxDatabaseNamesAsync(orgName, "job", instance);
    public Task<List<string>> GetInfluxMaintananceLogNamesAsync(string orgName, string instance) => GetInfluxDatabaseNamesAsync(orgName, "log", instance);

    /// <summary>
    /// Database names tagged on the instance's series of every measurement whose name contains
    /// the given word. InfluxQL takes no parameters here, so quotes in the instance are escaped.
    /// </summary>
    private async Task<List<string>> GetInfluxDatabaseNamesAsync(string orgName, string measurementWord, string instance)
    {
        // Backslashes are doubled before quotes are escaped; in the other order, the backslash
        // added before each quote would itself be doubled and the quote would end the literal.
        // SRV\A becomes SRV\\A, and null becomes an empty literal.
        string inst = (instance ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
        var rows = await GetInfluxRowsAsync(orgName,
            $"SHOW TAG VALUES FROM /{measurementWord}/ WITH KEY = \"database_name\" WHERE \"sql_instance\" = '{inst}'");
        // Each row's value entry holds one database name; empty names are dropped and duplicates
        // across matching measurements are removed case-sensitively.
        return rows.Select(r => r.Values.TryGetValue("value", out var v) ? v?.ToString() : null)
            .Where(v => !string.IsNullOrEmpty(v)).Distinct().ToList()!;
    }

    private async Task<Organization> LoadOrganizationAsync(string orgName, CancellationToken cancellationToken)
    {
        // In a container with both settings present, the app setting wins; outside a container, it
        // is used only when DefaultConnection is blank. If the app setting is absent, the
        // DefaultConnection value stays, and a blank result throws below.
        var conn = _configuration.GetConnectionString("DefaultConnection");
        if (string.IsNullOrWhiteSpace(conn) || IsContainer)
            conn = _configuration["mssql_cyravanapp_connection_string"] ?? conn;
        if (string.IsNullOrWhiteSpace(conn))
            throw new InvalidOperationException("Assessment: no central connection string available.");

        // A null lookup result becomes an InvalidOperationException, which no caller in this class
        // catches.
        var org = await Organization.LoadByNameAsync(conn, orgName, cancellationToken);
        if (org == null)
            throw new InvalidOperationException($"Assessment: organization '{orgName}' not found.");
        return org;
    }
}
