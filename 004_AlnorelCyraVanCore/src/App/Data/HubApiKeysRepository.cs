/*
 * Persists hub API keys in the HubApiKeys table, found by hash or listed per organisation. Keys
 * rotate through previous_key_id: the old key stays unrevoked until the new key is first touched,
 * unless revoked directly. Each revoking UPDATE requires revoked_at IS NULL, so revoked_at is set
 * once. Insertion also purges long-dead rows.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data
{
    public class HubApiKeysRepository : IHubApiKeysRepository
    {
        private readonly string? _connectionString;

        /// <summary>
        /// Shared base query for the lookups; callers append their own WHERE clause.
        /// </summary>
        private const string Select = @"
SELECT [key_id]          AS [Id]
      ,[key_hash]        AS [KeyHash]
      ,[key_prefix]      AS [KeyPrefix]
      ,[org_name]        AS [OrgName]
      ,[client_id]       AS [ClientId]
      ,[hub_name]        AS [HubName]
      ,[approved_by]     AS [ApprovedBy]
      ,[previous_key_id] AS [PreviousKeyId]
      ,[created_at]      AS [CreatedAt]
      ,[expires_at]      AS [ExpiresAt]
      ,[revoked_at]      AS [RevokedAt]
      ,[last_used_at]    AS [LastUsedAt]
  FROM [dbo].[HubApiKeys]";

        public HubApiKeysRepository(IConfiguration configuration)
        {
            _connectionString = configuration.GetConnectionString("DefaultConnection");

            if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            {
                // In a container the first key is used, and the second only when the first is
                // missing.
                _connectionString = configuration["mssql_cyravanapp_connection_string"]
                    ?? configuration["mssql_mcpserver_connection_string"];
            }
        }

        public async Task<HubApiKey?> GetByHashAsync(string keyHash)
        {
            using var conn = new SqlConnection(_connectionString!);
            // Matches by hash alone, so revoked or expired keys are returned too, with RevokedAt
            // and ExpiresAt left for the caller to check.
            return await conn.QueryFirstOrDefaultAsync<HubApiKey>(Select + " WHERE [key_hash] = @keyHash", new { keyHash });
        }

        public async Task<IEnumerable<HubApiKey>> GetActiveByOrgAsync(string orgName)
        {
            using var conn = new SqlConnection(_connectionString!);
            // Filters only on revoked_at, so expired but unrevoked keys are still listed, grouped
            // by hub and newest first within each hub.
            return await conn.QueryAsync<HubApiKey>(Select + " WHERE [org_name] = @orgName AND [revoked_at] IS NULL ORDER BY [hub_name], [created_at] DESC", new { orgName });
        }

        public async Task InsertAsync(HubApiKey key)
        {
            using var conn = new SqlConnection(_connectionString!);
            // The same batch deletes keys revoked or expired over three months before now in UTC:
            // one expired four months ago is removed, one expired two months ago kept. A NULL
            // revoked_at fails its comparison, so unrevoked keys are judged by expires_at alone.
            await conn.ExecuteAsync(@"
INSERT INTO [dbo].[HubApiKeys]
       ([key_id],[key_hash],[key_prefix],[org_name],[client_id],[hub_name],[approved_by],[previous_key_id],[created_at],[expires_at])
VALUES (@Id,@KeyHash,@KeyPrefix,@OrgName,@ClientId,@HubName,@ApprovedBy,@PreviousKeyId,@CreatedAt,@ExpiresAt);

--cleanup: keys revoked or expired more than 3 months ago
DELETE FROM [dbo].[HubApiKeys]
 WHERE [revoked_at] < DATEADD(MONTH, -3, GETUTCDATE())
    OR [expires_at] < DATEADD(MONTH, -3, GETUTCDATE());", key);
        }

        public async Task TouchAsync(HubApiKey key)
        {
            using var conn = new SqlConnection(_connectionString!);
            // With a null PreviousKeyId the second statement matches no row, so only last_used_at
            // changes; later touches keep the predecessor's first revocation time.
            await conn.ExecuteAsync(@"
UPDATE [dbo].[HubApiKeys] SET [last_used_at] = GETUTCDATE() WHERE [key_id] = @Id;
UPDATE [dbo].[HubApiKeys] SET [revoked_at] = GETUTCDATE() WHERE [key_id] = @PreviousKeyId AND [revoked_at] IS NULL;", new { key.Id, key.PreviousKeyId });
        }

        public async Task RevokeAsync(Guid keyId)
        {
            using var conn = new SqlConnection(_connectionString!);
            // Repeat calls keep the original revocation time.
            await conn.ExecuteAsync("UPDATE [dbo].[HubApiKeys] SET [revoked_at] = GETUTCDATE() WHERE [key_id] = @keyId AND [revoked_at] IS NULL", new { keyId });
        }

        public async Task RevokeByClientAsync(string orgName, string clientId)
        {
            using var conn = new SqlConnection(_connectionString!);
            // Revokes every still-active key of this client within the organisation, across all
            // hubs.
            await conn.ExecuteAsync("UPDATE [dbo].[HubApiKeys] SET [revoked_at] = GETUTCDATE() WHERE [org_name] = @orgName AND [client_id] = @clientId AND [revoked_at] IS NULL", new { orgName, clientId });
        }
    }
}
