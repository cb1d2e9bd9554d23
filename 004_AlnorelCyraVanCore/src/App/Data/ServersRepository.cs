/*
 * Stores and reads monitored servers in dbo.Servers with Dapper, one SqlConnection per call. Every
 * read goes through QueryAsync, which adds a WHERE and/or ORDER BY to SelectSql and splits each
 * row so ParseList can turn the Tags and AllGroupNames JSON texts into lists. Writes go the other
 * way: ToParameters serialises Tags into a JSON array for the full insert and update. The batch
 * UpdateAsync takes ServerUpdateModel items and writes only the detected fields.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Models;
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Data;

/// <summary>
/// Monitored servers of one organization database. Each server belongs to an agent and may sit in
/// a group; GroupName is its group's name and AllGroupNames the names from the root group down.
/// The connection string is stored as given (ServersService encrypts it).
/// </summary>
internal class ServersRepository : IServersRepository
{
    /// <summary>
    /// Tags and AllGroupNames are JSON arrays and must stay the last two columns: Dapper splits
    /// each row there.
    /// </summary>
    private const string SelectSql = @"
WITH allServerGroups AS (
    SELECT server_group_id, allgroups = JSON_MODIFY('[]','append $',name)
    FROM ServerGroups
    WHERE parent_group_id IS NULL

    UNION ALL

    SELECT sg.server_group_id, allgroups = JSON_MODIFY(asg.allgroups,'append $',sg.name)
    FROM allServerGroups AS asg
    INNER JOIN ServerGroups AS sg
        ON sg.parent_group_id = asg.server_group_id
)
SELECT s.[server_id]             as [Id]
      ,s.[server_name]           as [Name]
      ,s.[connection_string]     as [ConnectionString]
      ,s.[description]           as [Description]
      ,s.[engine_edition]        as [EngineEdition]
      ,s.[edition_id]            as [EditionID]
      ,s.[product_version]       as [ProductVersion]
      ,s.[enabled]               as [Enabled]
      ,s.[azure_pool]            as [AzurePool]
      ,s.[server_group_id]       as [GroupId]
      ,g.[name]                  as [GroupName]
      ,s.[server_agent_id]       as [AgentId]
      ,s.[is_verified]           as [IsVerified]
      ,s.[is_sysadmin]           as [IsSysAdmin]
      ,s.[acknowledged_sysadmin] as [AcknowledgedSysAdmin]
      ,s.[obfuscate_constants]   as [ObfuscateConstants]
      ,s.[use_query_store]       as [UseQueryStore]
      ,s.[is_containerized]      as [IsContainerized]
      ,CAST(CASE WHEN EXISTS (SELECT 1 FROM [dbo].[Jobs] j WHERE j.[server_id] = s.[server_id]) THEN 1 ELSE 0 END AS bit) as [HasJobs]
      ,s.[tags]                  as [Tags]
      ,ag.[allgroups]            as [AllGroupNames]
  FROM [dbo].[Servers] s
  LEFT JOIN [dbo].[ServerGroups] g
    ON g.[server_group_id] = s.[server_group_id]
  LEFT JOIN allServerGroups ag
    ON ag.[server_group_id] = s.[server_group_id]
  LEFT JOIN [dbo].[ServerAgents] sa
    ON sa.[server_agent_id] = s.[server_agent_id]";

    private readonly string _connectionString;

    public ServersRepository(SqlConnectionInfo connectionInfo)
    {
        _connectionString = connectionInfo.ConnectionString;
    }

    public async Task<IEnumerable<Server>> GetAllAsync()
    {
        // A null parameter object is allowed because this text has no parameters.
        return await QueryAsync(" ORDER BY s.[server_name]", null);
    }

    public async Task<Server> GetAsync(Guid id)
    {
        // Each single lookup reads a list and keeps its first row, or null when none matches.
        return (await QueryAsync(" WHERE s.[server_id] = @id", new { id })).FirstOrDefault();
    }

    public async Task<IEnumerable<Server>> GetListByAgentNameAsync(string agentName)
    {
        // The ServerAgents LEFT JOIN in SelectSql is what makes sa.[name] available here; a server
        // whose agent row is missing has sa.[name] NULL and never matches.
        return await QueryAsync(" WHERE sa.[name] = @agentName ORDER BY s.[server_name]", new { agentName });
    }

    public async Task<Server> GetByNameAsync(string serverName)
    {
        return (await QueryAsync(" WHERE s.[server_name] = @serverName", new { serverName })).FirstOrDefault();
    }

    /// <summary>
    /// A server with an empty Id gets a new one, written back on the entity.
    /// </summary>
    public async Task InsertAsync(Server entity)
    {
        if (entity.Id == Guid.Empty)
        {
            // Set before the parameters are built, so the new Id is both inserted and left on the
            // entity.
            entity.Id = Guid.NewGuid();
        }

        const string sql = @"
INSERT INTO [dbo].[Servers]
           ([server_id], [server_name], [connection_string], [description], [engine_edition], [edition_id]
           ,[product_version], [enabled], [azure_pool], [server_group_id], [server_agent_id], [tags]
           ,[is_verified], [is_sysadmin], [acknowledged_sysadmin], [obfuscate_constants], [use_query_store], [is_containerized])
     VALUES
           (@Id, @Name, @ConnectionString, @Description, @EngineEdition, @EditionID
           ,@ProductVersion, @Enabled, @AzurePool, @GroupId, @AgentId, @Tags
           ,@IsVerified, @IsSysAdmin, @AcknowledgedSysAdmin, @ObfuscateConstants, @UseQueryStore, @IsContainerized)";
        using var connection = new SqlConnection(_connectionString);
        // Uses the same ToParameters object as the full update, so insert and update bind the same
        // names.
        await connection.ExecuteAsync(sql, ToParameters(entity));
    }

    public async Task UpdateAsync(Server entity)
    {
        const string sql = @"
UPDATE [dbo].[Servers]
   SET [server_name] = @Name
      ,[connection_string] = @ConnectionString
      ,[description] = @Description
      ,[engine_edition] = @EngineEdition
      ,[edition_id] = @EditionID
      ,[product_version] = @ProductVersion
      ,[enabled] = @Enabled
      ,[azure_pool] = @AzurePool
      ,[server_group_id] = @GroupId
      ,[server_agent_id] = @AgentId
      ,[tags] = @Tags
      ,[is_verified] = @IsVerified
      ,[is_sysadmin] = @IsSysAdmin
      ,[acknowledged_sysadmin] = @AcknowledgedSysAdmin
      ,[obfuscate_constants] = @ObfuscateConstants
      ,[use_query_store] = @UseQueryStore
      ,[is_containerized] = @IsContainerized
 WHERE [server_id] = @Id";
        using var connection = new SqlConnection(_connectionString);
        // Overwrites every stored column, tags included, with the entity's values; no row changes
        // when Id matches none.
        await connection.ExecuteAsync(sql, ToParameters(entity));
    }

    /// <summary>
    /// Writes what the agent detected on each server (edition, version, pool and flags); name,
    /// connection string, group and tags stay as they are.
    /// </summary>
    public async Task UpdateAsync(IEnumerable<ServerUpdateModel> servers)
    {
        // Each item needs properties named like these parameters. Id picks the row, and an empty
        // list runs no statement.
        const string sql = @"
UPDATE [dbo].[Servers]
   SET [engine_edition] = @EngineEdition
      ,[edition_id] = @EditionID
      ,[product_version] = @ProductVersion
      ,[azure_pool] = @AzurePool
      ,[is_verified] = @IsVerified
      ,[is_sysadmin] = @IsSysAdmin
      ,[acknowledged_sysadmin] = @AcknowledgedSysAdmin
      ,[obfuscate_constants] = @ObfuscateConstants
      ,[use_query_store] = @UseQueryStore
      ,[is_containerized] = @IsContainerized
 WHERE [server_id] = @Id";
        using var connection = new SqlConnection(_connectionString);
        // Dapper runs the statement once per element of the list.
        await connection.ExecuteAsync(sql, servers);
    }

    public async Task DeleteAsync(Guid id)
    {
        const string sql = "DELETE FROM [dbo].[Servers] WHERE [server_id] = @id";
        using var connection = new SqlConnection(_connectionString);
        await connection.ExecuteAsync(sql, new { id });
    }

    public async Task MoveServersByAgentAsync(Guid fromAgentId, Guid toAgentId)
    {
        const string sql = @"
UPDATE [dbo].[Servers]
   SET [server_agent_id] = @toAgentId
 WHERE [server_agent_id] = @fromAgentId";
        using var connection = new SqlConnection(_connectionString);
        // One statement reassigns all servers of fromAgentId; when none match, it changes nothing.
        await connection.ExecuteAsync(sql, new { fromAgentId, toAgentId });
    }

    private async Task<List<Server>> QueryAsync(string whereAndOrder, object? param)
    {
        using var connection = new SqlConnection(_connectionString);
        // SelectSql's recursive CTE starts from each root group with a one-item array of its name
        // and appends each child's name to its parent's array, so a server in group EU under root
        // Prod gets ["Prod","EU"]. Dapper gives the columns up to HasJobs to the Server, Tags to
        // the first string and AllGroupNames to the second. A server outside any group gets NULL
        // there, which ParseList turns into an empty list.
        IEnumerable<Server> servers = await connection.QueryAsync<Server, string, string, Server>(
            SelectSql + whereAndOrder,
            (server, tags, allGroups) =>
            {
                server.Tags = ParseList(tags);
                server.AllGroupNames = ParseList(allGroups);
                return server;
            },
            param,
            splitOn: "Tags,AllGroupNames");
        // Materialised, because ServersService decrypts the returned servers in place.
        return servers.ToList();
    }

    /// <summary>
    /// Tags is the only property that needs converting: a null or empty list is stored as [], and a
    /// list of a and b as ["a","b"]. GroupName, AllGroupNames and HasJobs are left out because
    /// SelectSql computes them.
    /// </summary>
    private static object ToParameters(Server s) => new
    {
        s.Id, s.Name, s.ConnectionString, s.Description, s.EngineEdition, s.EditionID, s.ProductVersion, s.Enabled,
        s.AzurePool, s.GroupId, s.AgentId,
        Tags = JsonSerializer.Serialize(s.Tags ?? new List<string>()),
        s.IsVerified, s.IsSysAdmin, s.AcknowledgedSysAdmin, s.ObfuscateConstants, s.UseQueryStore, s.IsContainerized
    };

    /// <summary>
    /// A JSON string array; null, empty or malformed text gives an empty list, and blank entries
    /// are dropped.
    /// </summary>
    internal static List<string> ParseList(string? json)
    {
        // Checked first because deserialising empty or blank text throws.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<string>();
        }
        try
        {
            // The JSON literal null deserialises to null and so also gives an empty list;
            // ["prod"," ",""] gives ["prod"].
            return (JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
        }
        catch (JsonException)
        {
            // Also reached for valid JSON of the wrong shape, such as an object or [1, 2].
            return new List<string>();
        }
    }
}
