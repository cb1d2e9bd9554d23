/*
 * Manages users and their organization memberships in the main application database. A user row
 * holds the email, the ASP.NET identity id and a current organization, while UserOrganizations
 * links users to organizations with an is_owner flag. Removing a user from one organization drops
 * only that link, whereas DeleteUserCompletelyAsync removes every link and then the user row.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Data
{
    internal class UsersRepository : IUsersRepository
    {
        private readonly string _connectionString;

        public UsersRepository(IConfiguration configuration, SqlConnectionInfo connectionInfo)
        {
            _connectionString = configuration.GetConnectionString("DefaultConnection") ?? string.Empty;
            if (System.Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            {
                _connectionString = configuration["mssql_cyravanapp_connection_string"] ?? string.Empty;
            }

        }

        public async Task InsertAsync(User user)
        {
            // The id is the highest user_id plus one, starting at 1 on an empty table; for
            // example, a highest id of 41 gives 42. UPDLOCK with HOLDLOCK keeps the lock until
            // commit, so two concurrent inserts cannot read the same maximum. XACT_ABORT rolls
            // back the whole transaction on any error, so the user row and its first membership in
            // CurrentOrganization are written together or not at all. The new id is not returned;
            // GetUserIdAsync finds it by aspnet_id.
            const string sql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;

DECLARE @userid as INT;
SELECT @userid = ISNULL(MAX(user_id), 0) + 1 FROM Users WITH (UPDLOCK, HOLDLOCK);

INSERT INTO [dbo].[Users]
           ([user_id]
           ,[email]
           ,[aspnet_id]
           ,[current_organization])
     VALUES
           (@userid
           ,@Email
           ,@AspnetUserId
           ,@CurrentOrganization);

INSERT INTO [dbo].[UserOrganizations]
           ([user_id]
           ,[organization_id])
     VALUES
           (@userid
           ,@CurrentOrganization);

COMMIT TRANSACTION;
";
			using SqlConnection connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, user);
        }

        public async Task<int> GetUserIdAsync(string aspNetId)
        {
            const string sql = @"
SELECT [user_id]
FROM Users
WHERE [aspnet_id] = @aspNetId";

            using SqlConnection connection = new SqlConnection(_connectionString);
            // QueryFirstAsync throws when no user has this aspnet_id rather than returning 0.
            return await connection.QueryFirstAsync<int>(sql, new { aspNetId });
        }

        public async Task<IEnumerable<User>> GetAllAsync(int _ownerCurrentOrganization)
        {
			// The WHERE on UO.organization_id drops every row without a membership in that
			// organization, so the FULL JOINs yield one row per member, carrying the
			// organization's display_name and the member's is_owner flag.
			const string sql = @"
SELECT U.[user_id]                as Id
      ,[email]                  as Email
      ,[aspnet_id]              as AspnetUserId
      ,[current_organization]   as CurrentOrganization
      ,[display_name]           as CurrentOrganizationName
      ,UO.[organization_id]        as OrganizationId
      ,[is_owner]               as IsOwner
FROM [dbo].[Users] as U
FULL JOIN [dbo].[UserOrganizations] as UO
    ON U.user_id = UO.user_id
FULL JOIN [dbo].[Organizations] as O
    ON UO.organization_id = O.organization_id
WHERE UO.organization_id = @_ownerCurrentOrganization
";
			using SqlConnection connection = new SqlConnection(_connectionString);
            return await connection.QueryAsync<User>(sql, new { _ownerCurrentOrganization });
        }

        public async Task MakeOwnerOrUserAsync(int userId, int organizationId, bool value)
        {
            // Changes an existing membership only; if the user is not in that organization,
            // nothing is updated and no error is raised.
            const string sql = @"
        UPDATE [dbo].[UserOrganizations] 
        SET [is_owner] = @value
        WHERE user_id = @userId
            AND organization_id = @organizationId
";
			using SqlConnection connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, new { userId, organizationId, value });
        }

        public async Task<int> GetOwnersCount(int organizationId)
        {
		const string sql = @"
    
            SELECT COUNT(*)
            FROM [dbo].[UserOrganizations]
            WHERE is_owner = 1 
                AND organization_id = @organizationId
";
			using SqlConnection connection = new SqlConnection(_connectionString);
            return await connection.QueryFirstAsync<int>(sql, new { organizationId });
        }

        public async Task DeleteAsync(int id, int organizationId)
        {
            const string sql = "DELETE FROM [dbo].[UserOrganizations] WHERE user_id = @id AND organization_id = @organizationId";
            using SqlConnection connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, new { id, organizationId });
        }

        public async Task DeleteUserCompletelyAsync(int id)
        {
			// Memberships are removed before the user row, on one connection but as two separate
			// statements outside a transaction.
			string sql = "DELETE FROM [dbo].[UserOrganizations] WHERE user_id = @id";
			using SqlConnection connection = new SqlConnection(_connectionString);
			await connection.ExecuteAsync(sql, new { id });

			sql = "DELETE FROM [dbo].[Users] WHERE user_id = @id";
            await connection.ExecuteAsync(sql, new { id });
        }
    }
}
