/*
 * Records and reads per-day usage counts of QPilot services, one row per UTC date, user and
 * service type, with optional input and output token totals. TrackAsync looks up the
 * organization's database through a central connection string, creates the table and token columns
 * if they are absent, then runs a single-batch upsert. GetUsageAsync is given the organization
 * connection directly, returns nothing when the table is missing, and otherwise reads the rows
 * from a start date onward. When the token columns cannot be added, both paths switch to the
 * legacy SQL, which counts calls only and reports zero tokens.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dapper;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Compliance;
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Data;

/// <summary>
/// Tracks QPilot service usage per organization database, partitioned
/// by user and service type, with token counts for LLM-based services.
/// </summary>
internal class QPilotUsageRepository : IQPilotUsageRepository
{
    /// <summary>
    /// Read once, when the type is initialized. When true, the application-specific configuration
    /// key takes precedence over the DefaultConnection connection string.
    /// </summary>
    private static readonly bool IsContainer =
        Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";

    /// <summary>
    /// Returns a single row containing 1 only when dbo.QPilotUsage exists as a user table, and no
    /// row otherwise. The callers read it as int?, so a missing table comes back as null.
    /// </summary>
    private const string TableExistsSql = @"SELECT 1 WHERE OBJECT_ID(N'dbo.QPilotUsage', N'U') IS NOT NULL";

    private const string CreateTableSql = @"CREATE TABLE dbo.QPilotUsage (
    usage_date   date          NOT NULL,
    user_name    nvarchar(256) NOT NULL,
    service_type nvarchar(64)  NOT NULL,
    call_count   int           NOT NULL CONSTRAINT DF_QPilotUsage_call_count DEFAULT(0),
    input_tokens bigint        NOT NULL CONSTRAINT DF_QPilotUsage_input_tokens DEFAULT(0),
    output_tokens bigint       NOT NULL CONSTRAINT DF_QPilotUsage_output_tokens DEFAULT(0),
    CONSTRAINT PK_QPilotUsage PRIMARY KEY CLUSTERED (usage_date, user_name, service_type)
)";

    // Idempotently adds the token columns to tables deployed before they existed.
    private const string AddTokenColumnsSql = @"IF COL_LENGTH(N'dbo.QPilotUsage', N'input_tokens') IS NULL
    ALTER TABLE dbo.QPilotUsage ADD input_tokens bigint NOT NULL
        CONSTRAINT DF_QPilotUsage_input_tokens DEFAULT(0);
IF COL_LENGTH(N'dbo.QPilotUsage', N'output_tokens') IS NULL
    ALTER TABLE dbo.QPilotUsage ADD output_tokens bigint NOT NULL
        CONSTRAINT DF_QPilotUsage_output_tokens DEFAULT(0);";

    // Single round trip: increment today's row, insert it otherwise.
    private const string UpsertSql = @"UPDATE dbo.QPilotUsage
   SET call_count += 1,
       input_tokens += @inputTokens,
       output_tokens += @outputTokens
 WHERE usage_date = @date AND user_name = @user AND service_type = @type;

IF @@ROWCOUNT = 0
BEGIN
    BEGIN TRY
        INSERT INTO dbo.QPilotUsage
            (usage_date, user_name, service_type, call_count, input_tokens, output_tokens)
        VALUES (@date, @user, @type, 1, @inputTokens, @outputTokens);
    END TRY
    BEGIN CATCH
        -- concurrent insert of the same key: fall back to the increment
        UPDATE dbo.QPilotUsage
           SET call_count += 1,
               input_tokens += @inputTokens,
               output_tokens += @outputTokens
         WHERE usage_date = @date AND user_name = @user AND service_type = @type;
    END CATCH
END";

    // Fallback before the columns are added: count only.
    private const string LegacyUpsertSql = @"UPDATE dbo.QPilotUsage
   SET call_count += 1
 WHERE usage_date = @date AND user_name = @user AND service_type = @type;

IF @@ROWCOUNT = 0
BEGIN
    BEGIN TRY
        INSERT INTO dbo.QPilotUsage (usage_date, user_name, service_type, call_count)
        VALUES (@date, @user, @type, 1);
    END TRY
    BEGIN CATCH
        UPDATE dbo.QPilotUsage
           SET call_count += 1
         WHERE usage_date = @date AND user_name = @user AND service_type = @type;
    END CATCH
END";

    /// <summary>
    /// The column aliases match the property names of QPilotUsageEntry so Dapper can map the rows
    /// by name. Rows are ordered newest date first, then by user and service type.
    /// </summary>
    private const string SelectSql = @"SELECT usage_date   AS [Date],
       user_name    AS UserName,
       service_type AS ServiceType,
       call_count   AS [Count],
       input_tokens AS InputTokens,
       output_tokens AS OutputTokens
  FROM dbo.QPilotUsage
 WHERE usage_date >= @from
 ORDER BY usage_date DESC, user_name, service_type";

    // Fallback before the columns are added: tokens unknown.
    private const string LegacySelectSql = @"SELECT usage_date   AS [Date],
       user_name    AS UserName,
       service_type AS ServiceType,
       call_count   AS [Count],
       CAST(0 AS bigint) AS InputTokens,
       CAST(0 AS bigint) AS OutputTokens
  FROM dbo.QPilotUsage
 WHERE usage_date >= @from
 ORDER BY usage_date DESC, user_name, service_type";

    private readonly IConfiguration _configuration;
    private readonly ILogger<QPilotUsageRepository> _logger;

    public QPilotUsageRepository(IConfiguration configuration, ILogger<QPilotUsageRepository> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// A blank orgName, or an organization that cannot be resolved, is only logged and the call
    /// returns without writing. Any failure when opening the connection or running the SQL
    /// propagates to the caller.
    /// </summary>
    public async Task TrackAsync(string orgName, string userName, string serviceType,
        long inputTokens = 0, long outputTokens = 0, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(orgName))
        {
            _logger.LogWarning("QPilotUsage: no orgName provided, skipping tracking");
            return;
        }

        // Blank values are replaced by placeholders because the user and service type are part of
        // the primary key and both columns are NOT NULL. Negative token counts are raised to zero,
        // so -5 is stored as 0.
        userName = string.IsNullOrWhiteSpace(userName) ? "(unknown)" : userName;
        serviceType = string.IsNullOrWhiteSpace(serviceType) ? "unknown" : serviceType;
        inputTokens = Math.Max(0, inputTokens);
        outputTokens = Math.Max(0, outputTokens);

        // clamp to the column widths
        if (userName.Length > 256) userName = userName.Substring(0, 256);
        // Truncation keeps inserts within nvarchar(256) and nvarchar(64). For example, a
        // 300-character user name is stored as its first 256 characters.
        if (serviceType.Length > 64) serviceType = serviceType.Substring(0, 64);

        var connString = await this.ResolveOrgConnectionStringAsync(orgName, cancellationToken);
        if (connString == null)
        {
            _logger.LogWarning("QPilotUsage: organization '{Org}' not found, skipping tracking", orgName);
            return;
        }

        await using var conn = new SqlConnection(connString);
        await conn.OpenAsync(cancellationToken);

        // If the table cannot be created, the failure is only logged and the following steps still
        // run. The column check runs on every call and decides whether the full or the legacy
        // upsert SQL is used.
        await this.EnsureTableAsync(conn, cancellationToken);
        var hasTokenColumns = await this.EnsureTokenColumnsAsync(conn, cancellationToken);

        // The date is taken in UTC, so usage is grouped by UTC day and not by the server's local
        // day.
        var date = DateTime.UtcNow.Date;
        await conn.ExecuteAsync(new CommandDefinition(hasTokenColumns ? UpsertSql : LegacyUpsertSql,
            new { date, user = userName, type = serviceType, inputTokens, outputTokens },
            cancellationToken: cancellationToken));

        _logger.LogDebug("QPilotUsage tracked: org={Org} user={User} serviceType={Type} inputTokens={InputTokens} outputTokens={OutputTokens}",
            orgName, userName, serviceType, inputTokens, outputTokens);
    }

    /// <summary>
    /// Unlike TrackAsync, this method never creates the table. It can, however, still add the token
    /// columns to an existing table.
    /// </summary>
    public async Task<List<QPilotUsageEntry>> GetUsageAsync(SqlConnectionInfo orgConnection, int days,
        CancellationToken cancellationToken = default)
    {
        // A zero or negative value defaults to 30. The filter is usage_date >= today minus days,
        // so days = 7 returns eight UTC dates: today and the seven days before it.
        if (days <= 0) days = 30;

        await using var conn = new SqlConnection(orgConnection.ConnectionString);
        await conn.OpenAsync(cancellationToken);

        var tableExists = await conn.ExecuteScalarAsync<int?>(
            new CommandDefinition(TableExistsSql, cancellationToken: cancellationToken));
        if (!tableExists.HasValue)
        {
            return new List<QPilotUsageEntry>();
        }

        // If the columns cannot be added, LegacySelectSql is used and every row reports zero
        // tokens.
        var hasTokenColumns = await this.EnsureTokenColumnsAsync(conn, cancellationToken);

        var result = await conn.QueryAsync<QPilotUsageEntry>(
            new CommandDefinition(hasTokenColumns ? SelectSql : LegacySelectSql,
                new { from = DateTime.UtcNow.Date.AddDays(-days) },
                cancellationToken: cancellationToken));

        return new List<QPilotUsageEntry>(result);
    }

    private async Task<string?> ResolveOrgConnectionStringAsync(string orgName, CancellationToken cancellationToken)
    {
        // The central database is chosen as follows. DefaultConnection is used unless it is blank
        // or the process runs in a container. In those cases the application-specific key wins,
        // but DefaultConnection is kept when that key is absent.
        string? conn = this._configuration.GetConnectionString("DefaultConnection");
        if (string.IsNullOrWhiteSpace(conn) || IsContainer)
        {
            conn = this._configuration["mssql_cyravanapp_connection_string"] ?? conn;
        }

        if (string.IsNullOrWhiteSpace(conn))
        {
            this._logger.LogWarning("QPilotUsage: no central connection string available");
            return null;
        }

        var org = await Organization.LoadByNameAsync(conn, orgName, cancellationToken);
        // Returns null when the organization or its connection info is not found. TrackAsync
        // treats that null as an organization to skip.
        return org?.SqlConnectionInfo?.ConnectionString;
    }

    private async Task EnsureTableAsync(SqlConnection conn, CancellationToken cancellationToken)
    {
        var tableExists = await conn.ExecuteScalarAsync<int?>(
            new CommandDefinition(TableExistsSql, cancellationToken: cancellationToken));
        if (tableExists.HasValue) return;

        // A SqlException during creation is caught and logged. Any other exception type still
        // propagates to TrackAsync.
        try
        {
            await conn.ExecuteAsync(new CommandDefinition(CreateTableSql, cancellationToken: cancellationToken));
            this._logger.LogInformation("QPilotUsage: table dbo.QPilotUsage created in {Db}", conn.Database);
        }
        catch (SqlException ex)
        {
            this._logger.LogWarning(ex, "QPilotUsage: cannot create dbo.QPilotUsage in {Db} (missing DDL permission?) — deploy the ClientDatabase project to create it", conn.Database);
        }
    }

    // Returns false when the token columns could not be added (missing DDL permission).
    private async Task<bool> EnsureTokenColumnsAsync(SqlConnection conn, CancellationToken cancellationToken)
    {
        try
        {
            // The COL_LENGTH guards make this a no-op once both columns exist, so running it on
            // every call is harmless. A true result means the columns exist after the statement.
            await conn.ExecuteAsync(new CommandDefinition(AddTokenColumnsSql, cancellationToken: cancellationToken));
            return true;
        }
        catch (SqlException ex)
        {
            this._logger.LogWarning(ex, "QPilotUsage: cannot add token columns in {Db} — deploy the ClientDatabase project to update the table", conn.Database);
            return false;
        }
    }
}
