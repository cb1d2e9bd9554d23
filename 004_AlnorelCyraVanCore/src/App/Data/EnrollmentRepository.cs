/*
 * Stores enrollment sessions and moves them through a status lifecycle in the EnrollmentSessions
 * table: 'pending' to 'approved' to 'consumed', or 'pending' to 'expired'. Each transition is an
 * UPDATE guarded by the expected prior status, and its row count is discarded, so a call on a
 * session in the wrong state finishes without error and without change. A new connection is opened
 * per call.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data
{
    public class EnrollmentRepository : IEnrollmentRepository
    {
        private readonly string? _connectionString;

        public EnrollmentRepository(IConfiguration configuration)
        {
            _connectionString = configuration.GetConnectionString("DefaultConnection");

            if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            {
                _connectionString = configuration["mssql_cyravanapp_connection_string"];
            }
        }

        public async Task<EnrollmentSession?> GetAsync(Guid enrollmentCode)
        {
            using var conn = new SqlConnection(_connectionString!);
            // Returns null when no session has this code; the aliases map each column to its
            // EnrollmentSession property.
            return await conn.QueryFirstOrDefaultAsync<EnrollmentSession>(@"
SELECT [enrollment_code]      AS [Id]
      ,[client_id]            AS [ClientId]
      ,[machine_name]         AS [MachineName]
      ,[machine_fingerprint]  AS [MachineFingerprint]
      ,[status]               AS [Status]
      ,[created_at]           AS [CreatedAt]
      ,[expires_at]           AS [ExpiresAt]
      ,[approved_at]          AS [ApprovedAt]
      ,[consumed_at]          AS [ConsumedAt]
      ,[org_name]             AS [OrgName]
      ,[agent_name]           AS [AgentName]
      ,[pending_keys_json]    AS [PendingKeysJson]
      ,[client_type]          AS [ClientType]
      ,[windows_user]         AS [WindowsUser]
  FROM [dbo].[EnrollmentSessions]
 WHERE [enrollment_code] = @enrollmentCode", new { enrollmentCode });
        }

        public async Task InsertAsync(EnrollmentSession session)
        {
            using var conn = new SqlConnection(_connectionString!);
            // Only identity, machine, status and expiry columns are written; approval details,
            // keys and consumption time are set later by ApproveAsync and ConsumeAsync.
            await conn.ExecuteAsync(@"
INSERT INTO [dbo].[EnrollmentSessions]
       ([enrollment_code],[client_id],[machine_name],[machine_fingerprint],[status],[created_at],[expires_at],[client_type],[windows_user])
VALUES (@Id,@ClientId,@MachineName,@MachineFingerprint,@Status,@CreatedAt,@ExpiresAt,@ClientType,@WindowsUser)", session);
        }

        public async Task ApproveAsync(Guid enrollmentCode, string orgName, string agentName, string pendingKeysJson)
        {
            using var conn = new SqlConnection(_connectionString!);
            // Approval needs the session to be pending with expires_at strictly after the current
            // UTC time; ExpireOldAsync uses <=, so at any instant a pending session is either
            // approvable or expirable, never both.
            await conn.ExecuteAsync(@"
UPDATE [dbo].[EnrollmentSessions]
   SET [status]           = 'approved'
      ,[approved_at]      = GETUTCDATE()
      ,[org_name]         = @orgName
      ,[agent_name]       = @agentName
      ,[pending_keys_json]= @pendingKeysJson
 WHERE [enrollment_code] = @enrollmentCode
   AND [status] = 'pending'
   AND [expires_at] > GETUTCDATE()", new { enrollmentCode, orgName, agentName, pendingKeysJson });
        }

        public async Task ConsumeAsync(Guid enrollmentCode)
        {
            using var conn = new SqlConnection(_connectionString!);
            // Clearing pending_keys_json means the keys stored at approval no longer remain in the
            // row once consumed; a second call finds status 'consumed' and changes nothing.
            await conn.ExecuteAsync(@"
UPDATE [dbo].[EnrollmentSessions]
   SET [status]           = 'consumed'
      ,[consumed_at]      = GETUTCDATE()
      ,[pending_keys_json]= NULL
 WHERE [enrollment_code] = @enrollmentCode
   AND [status] = 'approved'", new { enrollmentCode });
        }

        public async Task ExpireOldAsync()
        {
            using var conn = new SqlConnection(_connectionString!);
            // Sweeps every overdue pending session in one statement; approved sessions are left
            // alone whatever their expires_at.
            await conn.ExecuteAsync(@"
UPDATE [dbo].[EnrollmentSessions]
   SET [status] = 'expired'
 WHERE [status] = 'pending'
   AND [expires_at] <= GETUTCDATE()");
        }
    }
}
