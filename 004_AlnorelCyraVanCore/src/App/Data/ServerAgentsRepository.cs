/*
 * Provides CRUD operations for server agent rows in the database named by the injected connection
 * info. It also looks up an agent through the Servers table in an organization's own database.
 * Each method opens its own short-lived connection. UpdateAgentHostNameAsync combines the lookup
 * by name with UpdateAsync to change a single field.
 */
using Microsoft.Data.SqlClient;
using Dapper;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Data;

/// <summary>
/// Repository of <see cref="ServerAgent"/>.
/// </summary>
internal class ServerAgentsRepository : IServerAgentsRepository
{
    private readonly string _connectionString;

    ///<param name="connectionInfo">The connection information for the database.</param>
    public ServerAgentsRepository(SqlConnectionInfo connectionInfo)
    {
        _connectionString = connectionInfo.ConnectionString;
    }

    /// <inheritdoc/>
    public async Task DeleteAsync(Guid id)
    {
        var query = @"DELETE FROM [dbo].[ServerAgents] WHERE [server_agent_id] = @id";

        var param = new { id };

        using SqlConnection connection = new SqlConnection(_connectionString);

        // The connection is never opened explicitly. Dapper opens a closed connection for the
        // command and closes it again afterward.
        await connection.ExecuteAsync(query, param);
    }

    /// <inheritdoc/>
    public async Task<IEnumerable<ServerAgent>> GetAllAsync()
    {
        var query = @"
SELECT [server_agent_id]    as [Id]
      ,[name]               as [Name]
      ,[hostname]           as [HostName]
      ,[configuration]      as [Configuration]
  FROM [dbo].[ServerAgents]
ORDER BY [Name]";

        using SqlConnection connection = new SqlConnection(_connectionString);

        return await connection.QueryAsync<ServerAgent>(query);
    }

    /// <inheritdoc/>
    public async Task<ServerAgent?> GetAsync(Guid id)
    {
        var query = @"
SELECT [server_agent_id]    as [Id]
      ,[name]               as [Name]
      ,[hostname]           as [HostName]
      ,[configuration]      as [Configuration]
  FROM [dbo].[ServerAgents]
  WHERE [server_agent_id] = @id";

        var param = new { id };

        using SqlConnection connection = new SqlConnection(_connectionString);

        // Returns null when no row matches the id.
        return await connection.QueryFirstOrDefaultAsync<ServerAgent>(query, param);
    }

    /// <inheritdoc/>
    public async Task<ServerAgent?> GetAsync(string name)
    {
        var query = @"
SELECT [server_agent_id]    as [Id]
      ,[name]               as [Name]
      ,[hostname]           as [HostName]
      ,[configuration]      as [Configuration]
  FROM [dbo].[ServerAgents]
  WHERE [name] = @name";

        var param = new { name = name };

        using SqlConnection connection = new SqlConnection(_connectionString);

        // QueryFirstOrDefaultAsync returns the first matching row, or null when no agent has this
        // name.
        return await connection.QueryFirstOrDefaultAsync<ServerAgent>(query, param);
    }

    /// <inheritdoc/>
    public async Task InsertAsync(ServerAgent agent)
    {
        var query = @"
DECLARE @new_id as UNIQUEIDENTIFIER = NEWID();
INSERT INTO [dbo].[ServerAgents]
           ([server_agent_id]
           ,[name]
           ,[hostname]
           ,[configuration])
     VALUES
           (@new_id
           ,@Name
           ,@HostName
           ,@Configuration)
SELECT @new_id";

        using SqlConnection connection = new SqlConnection(_connectionString);
        // The id is generated on the server with NEWID() and returned by the final SELECT. Any Id
        // already set on the agent is ignored and then overwritten with the new value.
        var id = await connection.ExecuteScalarAsync<Guid>(query, agent);
        agent.Id = id;
    }

    /// <inheritdoc/>
    public async Task UpdateAsync(ServerAgent agent)
    {
        var query = @"
UPDATE [dbo].[ServerAgents]
SET 
     [name] = @Name
    ,[hostname] = @HostName
    ,[configuration] = @Configuration
WHERE [server_agent_id] = @Id";

        using SqlConnection connection = new SqlConnection(_connectionString);

        await connection.ExecuteAsync(query, agent);
    }

    /// <inheritdoc/>
    public async Task<ServerAgent?> GetAgentByServerNameAsync(string organization, string serverName)
    {
        // Keeps the server and credentials from the stored connection string but sets
        // InitialCatalog to the organization, so the join runs in the database named after that
        // organization.
        var connBuilder = new SqlConnectionStringBuilder(this._connectionString)
        {
            InitialCatalog = organization
        };

        var query = @"
            SELECT SA.[server_agent_id]    as [Id]
                  ,SA.[name]               as [Name]
                  ,SA.[hostname]           as [HostName]
                  ,SA.[configuration]      as [Configuration]
              FROM [dbo].[ServerAgents] SA
              JOIN [dbo].[Servers] S
              ON S.[server_agent_id] = SA.[server_agent_id]
              WHERE S.[server_name] = @serverName";

        var param = new { serverName = serverName };

        using SqlConnection connection = new SqlConnection(connBuilder.ToString());

        // Returns the agent of the first server whose server_name matches, or null when none
        // matches.
        return await connection.QueryFirstOrDefaultAsync<ServerAgent>(query, param);
    }

    /// <inheritdoc/>
    public async Task<bool> UpdateAgentHostNameAsync(string agentName, string newHostName)
    {
        try
        {
            // The whole read-modify-write runs inside a catch-all block. Any exception, including
            // one raised when no agent has this name and the returned null is dereferenced, is
            // reported as false.
            var agent = await this.GetAsync(agentName);
            agent.HostName = newHostName;
            await this.UpdateAsync(agent);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
