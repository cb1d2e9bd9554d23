/*
 * Stores and queries agent API keys in the AgentApiKeys SQL Server table through Dapper, opening a
 * new SqlConnection on each call from a connection string chosen in the constructor. Keys are
 * looked up by hash, id, organization, or organization plus agent. Revoking a key stamps
 * revoked_at instead of deleting the row, and rows are deleted only once they were revoked before
 * a cutoff. Each SELECT aliases the snake_case columns to AgentApiKey property names so Dapper can
 * map them, and InsertAsync depends on those same property names as parameters.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data
{
    public class AgentApiKeysRepository : IAgentApiKeysRepository
    {
        /// <summary>
        /// Set once in the constructor and used by every query; each method disposes its own
        /// connection when the call ends.
        /// </summary>
        private readonly string _connectionString;

        public AgentApiKeysRepository(IConfiguration configuration)
        {
            _connectionString = configuration.GetConnectionString("DefaultConnection");

            // Only the exact string "true" counts; when it matches, the
            // mssql_cyravanapp_connection_string setting replaces DefaultConnection outright, and
            // DefaultConnection is then ignored.
            var runningInContainer = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";
            if (runningInContainer)
            {
                _connectionString = configuration["mssql_cyravanapp_connection_string"];
            }
        }

        /// <summary>
        /// Matches on the stored hash of the key, so callers must hash the presented key first.
        /// Returns null when no row matches. Revoked and expired rows are returned too, so those
        /// checks are left to the caller.
        /// </summary>
        public async Task<AgentApiKey> GetByHashAsync(string keyHash)
        {
            using var conn = new SqlConnection(_connectionString);
            return await conn.QueryFirstOrDefaultAsync<AgentApiKey>(@"
SELECT [key_id]       AS [Id]
      ,[key_hash]     AS [KeyHash]
      ,[key_prefix]   AS [KeyPrefix]
      ,[org_name]     AS [OrgName]
      ,[agent_name]   AS [AgentName]
      ,[label]        AS [Label]
      ,[created_at]   AS [CreatedAt]
      ,[expires_at]   AS [ExpiresAt]
      ,[revoked_at]   AS [RevokedAt]
      ,[last_used_at] AS [LastUsedAt]
  FROM [dbo].[AgentApiKeys]
 WHERE [key_hash] = @keyHash", new { keyHash });
        }

        /// <summary>
        /// Returns every key of the organization, including revoked and expired ones, newest
        /// created_at first; an unknown organization gives an empty sequence.
        /// </summary>
        public async Task<IEnumerable<AgentApiKey>> GetByOrgAsync(string orgName)
        {
            using var conn = new SqlConnection(_connectionString);
            return await conn.QueryAsync<AgentApiKey>(@"
SELECT [key_id]       AS [Id]
      ,[key_hash]     AS [KeyHash]
      ,[key_prefix]   AS [KeyPrefix]
      ,[org_name]     AS [OrgName]
      ,[agent_name]   AS [AgentName]
      ,[label]        AS [Label]
      ,[created_at]   AS [CreatedAt]
      ,[expires_at]   AS [ExpiresAt]
      ,[revoked_at]   AS [RevokedAt]
      ,[last_used_at] AS [LastUsedAt]
  FROM [dbo].[AgentApiKeys]
 WHERE [org_name] = @orgName
 ORDER BY [created_at] DESC", new { orgName });
        }

        public async Task<IEnumerable<AgentApiKey>> GetByOrgAndAgentAsync(string orgName, string agentName)
        {
            using var conn = new SqlConnection(_connectionString);
            return await conn.QueryAsync<AgentApiKey>(@"
SELECT [key_id]       AS [Id]
      ,[key_hash]     AS [KeyHash]
      ,[key_prefix]   AS [KeyPrefix]
      ,[org_name]     AS [OrgName]
      ,[agent_name]   AS [AgentName]
      ,[label]        AS [Label]
      ,[created_at]   AS [CreatedAt]
      ,[expires_at]   AS [ExpiresAt]
      ,[revoked_at]   AS [RevokedAt]
      ,[last_used_at] AS [LastUsedAt]
  FROM [dbo].[AgentApiKeys]
 WHERE [org_name]   = @orgName
   AND [agent_name] = @agentName
 ORDER BY [created_at] DESC", new { orgName, agentName });
        }

        /// <summary>
        /// Returns null when no key has this id.
        /// </summary>
        public async Task<AgentApiKey> GetAsync(Guid keyId)
        {
            using var conn = new SqlConnection(_connectionString);
            return await conn.QueryFirstOrDefaultAsync<AgentApiKey>(@"
SELECT [key_id]       AS [Id]
      ,[key_hash]     AS [KeyHash]
      ,[key_prefix]   AS [KeyPrefix]
      ,[org_name]     AS [OrgName]
      ,[agent_name]   AS [AgentName]
      ,[label]        AS [Label]
      ,[created_at]   AS [CreatedAt]
      ,[expires_at]   AS [ExpiresAt]
      ,[revoked_at]   AS [RevokedAt]
      ,[last_used_at] AS [LastUsedAt]
  FROM [dbo].[AgentApiKeys]
 WHERE [key_id] = @keyId", new { keyId });
        }

        public async Task InsertAsync(AgentApiKey key)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.ExecuteAsync(@"
INSERT INTO [dbo].[AgentApiKeys]
       ([key_id],[key_hash],[key_prefix],[org_name],[agent_name],[label],[created_at],[expires_at],[revoked_at],[last_used_at])
VALUES (@Id,@KeyHash,@KeyPrefix,@OrgName,@AgentName,@Label,@CreatedAt,@ExpiresAt,@RevokedAt,@LastUsedAt)", key);
        }

        /// <summary>
        /// The revoked_at IS NULL filter keeps the first revocation time: calling this again on a
        /// revoked key, or with an unknown id, changes no rows and raises no error.
        /// </summary>
        public async Task RevokeAsync(Guid keyId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.ExecuteAsync(@"
UPDATE [dbo].[AgentApiKeys]
   SET [revoked_at] = GETUTCDATE()
 WHERE [key_id] = @keyId AND [revoked_at] IS NULL", new { keyId });
        }

        /// <summary>
        /// Revokes every still-active key of one agent in a single statement; keys that were
        /// already revoked keep their earlier time.
        /// </summary>
        public async Task RevokeByAgentAsync(string orgName, string agentName)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.ExecuteAsync(@"
UPDATE [dbo].[AgentApiKeys]
   SET [revoked_at] = GETUTCDATE()
 WHERE [org_name]   = @orgName
   AND [agent_name] = @agentName
   AND [revoked_at] IS NULL", new { orgName, agentName });
        }

        /// <summary>
        /// Records use with the database clock; it does not check revocation or expiry, so it
        /// stamps any key with this id.
        /// </summary>
        public async Task TouchAsync(Guid keyId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.ExecuteAsync(@"
UPDATE [dbo].[AgentApiKeys]
   SET [last_used_at] = GETUTCDATE()
 WHERE [key_id] = @keyId", new { keyId });
        }

        /// <summary>
        /// Selects keys that are not revoked, not yet expired and created more than threshold ago.
        /// The threshold is cast to whole seconds, dropping any fraction, so 30 days becomes
        /// 2,592,000, and a key qualifies when created_at is earlier than GETUTCDATE() minus that
        /// many seconds.
        /// </summary>
        public async Task<IEnumerable<AgentApiKey>> GetEligibleForRotationAsync(TimeSpan threshold)
        {
            using var conn = new SqlConnection(_connectionString);
            return await conn.QueryAsync<AgentApiKey>(@"
SELECT [key_id]       AS [Id]
      ,[key_hash]     AS [KeyHash]
      ,[key_prefix]   AS [KeyPrefix]
      ,[org_name]     AS [OrgName]
      ,[agent_name]   AS [AgentName]
      ,[label]        AS [Label]
      ,[created_at]   AS [CreatedAt]
      ,[expires_at]   AS [ExpiresAt]
      ,[revoked_at]   AS [RevokedAt]
      ,[last_used_at] AS [LastUsedAt]
  FROM [dbo].[AgentApiKeys]
 WHERE [revoked_at] IS NULL
   AND ([expires_at] IS NULL OR [expires_at] > GETUTCDATE())
   AND [created_at] < DATEADD(SECOND, -@thresholdSeconds, GETUTCDATE())",
                new { thresholdSeconds = (int)threshold.TotalSeconds });
        }

        /// <summary>
        /// Removes only keys revoked before cutoffUtc and returns the number of rows deleted;
        /// active keys are never touched. Because revoked_at is stamped with GETUTCDATE(),
        /// cutoffUtc must be a UTC time for the comparison to line up.
        /// </summary>
        public async Task<int> DeleteRevokedOlderThanAsync(DateTime cutoffUtc)
        {
            using var conn = new SqlConnection(_connectionString);

            return await conn.ExecuteAsync(@"
                                DELETE FROM [dbo].[AgentApiKeys]
                                WHERE [revoked_at] IS NOT NULL
                                AND [revoked_at] < @cutoffUtc", new { cutoffUtc});
        }
    }
}
