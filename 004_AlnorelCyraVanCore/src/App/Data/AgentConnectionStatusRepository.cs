/*
 * Tracks each agent's connection state and reported version in the AgentConnectionStatus SQL
 * Server table through Dapper, with one row per organization and agent name. Connect and
 * disconnect calls both go through a private update-then-insert upsert, so whichever comes first
 * creates the row. Version writes only update a row that already exists. The constructor picks the
 * connection string, using the container setting in place of DefaultConnection when
 * DOTNET_RUNNING_IN_CONTAINER is "true", and each method opens and disposes its own SqlConnection.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System;
using Dapper;
using Alnorel.CyraVan.Core.App.Entities;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Alnorel.CyraVan.Core.App.Data
{
    public class AgentConnectionStatusRepository : IAgentConnectionStatusRepository
    {
        private readonly string _connectionString;

        public AgentConnectionStatusRepository(IConfiguration configuration)
        {
            _connectionString = configuration.GetConnectionString("DefaultConnection");

            var runningInContainer = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";

            if (runningInContainer)
            {
                _connectionString = configuration["mssql_cyravanapp_connection_string"];
            }
        }

        /// <summary>
        /// Returns all rows sorted by organization, then agent name; Dapper maps the aliased
        /// columns onto AgentConnectionStatus properties by name.
        /// </summary>
        public async Task<IEnumerable<AgentConnectionStatus>> GetAllAsync()
        {
            const string sql = @"
SELECT [agent_name]    AS [Name]
      ,[organization]  AS [Organization]
      ,[last_seen_utc] AS [LastSeenUtc]
      ,[is_connected]  AS [IsConnected]
      ,[agent_version] AS [Version]
  FROM [dbo].[AgentConnectionStatus]
 ORDER BY [organization], [agent_name]";

            using var connection = new SqlConnection(_connectionString);
            return await connection.QueryAsync<AgentConnectionStatus>(sql);
        }

        public Task SetConnectedAsync(string organization, string agentName)
        {
            return UpsertAsync(organization, agentName, true, true);
        }

        /// <summary>
        /// Passes updateLastSeen false, so an existing row keeps the time it was last marked
        /// connected; only a newly inserted row gets the current time.
        /// </summary>
        public Task SetDisconnectedAsync(string organization, string agentName)
        {
            return UpsertAsync(organization, agentName, false, false);
        }

        /// <summary>
        /// Only updates an existing row: if the agent was never marked connected or disconnected,
        /// no row matches and the version is silently dropped.
        /// </summary>
        public async Task SetAgentVersionAsync(string organization, string agentName, string version)
        {
            const string sql = @"
UPDATE [dbo].[AgentConnectionStatus]
   SET [agent_version] = @version
 WHERE [organization] = @organization
   AND [agent_name] = @agentName";

            using var connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, new { organization, agentName, version });
        }

        /// <summary>
        /// Returns null when no row exists or no version was ever set.
        /// </summary>
        public async Task<string> GetAgentVersionAsync(string organization, string agentName)
        {
            using var connection = new SqlConnection(_connectionString);
            return await connection.ExecuteScalarAsync<string>(@"
SELECT [agent_version]
  FROM [dbo].[AgentConnectionStatus]
 WHERE [organization] = @organization
   AND [agent_name] = @agentName",
                new { organization, agentName });
        }

        private async Task UpsertAsync(string organization, string agentName, bool isConnected, bool updateLastSeen)
        {
            const string sql = @"
UPDATE [dbo].[AgentConnectionStatus]
   SET [last_seen_utc] = CASE WHEN @updateLastSeen = 1 THEN GETUTCDATE() ELSE [last_seen_utc] END,
       [is_connected] = @isConnected
 WHERE [organization] = @organization
   AND [agent_name] = @agentName;

IF @@ROWCOUNT = 0
BEGIN
    INSERT INTO [dbo].[AgentConnectionStatus]
           ([organization], [agent_name], [last_seen_utc], [is_connected])
    VALUES (@organization, @agentName, GETUTCDATE(), @isConnected);
END";

            using var connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, new
            {
                organization,
                agentName,
                isConnected,
                updateLastSeen
            });
        }

        public async Task DeleteAsync(string organization, string agentName)
        {
            const string sql = @"
DELETE FROM [dbo].[AgentConnectionStatus]
 WHERE [organization] = @organization
   AND [agent_name] = @agentName";

            using var connection = new SqlConnection(_connectionString);

            await connection.ExecuteAsync(sql, new { organization, agentName });
        }

        /// <summary>
        /// Removes the status rows of every agent in the organization in one statement; an unknown
        /// organization deletes nothing.
        /// </summary>
        public async Task DeleteByOrganizationAsync(string organization)
        {
            const string sql = @"
DELETE FROM [dbo].[AgentConnectionStatus]
 WHERE [organization] = @organization";

            using var connection = new SqlConnection(_connectionString);

            await connection.ExecuteAsync(sql, new { organization });
        }
    }
}
