using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Compliance;

namespace Alnorel.CyraVan.Core.App.Data
{
    /// <summary>
    /// Organizations and their membership in the central database: Organizations, Users,
    /// UserOrganizations, invitation tokens, billing details and the users' timezones (Settings).
    /// Users are identified by their ASP.NET user id (Users.aspnet_id).
    /// </summary>
    internal class OrganizationsRepository : IOrganizationsRepository
    {
        /// <summary>
        /// Invitation tokens older than this are removed by DeleteOldTokensAsync.
        /// </summary>
        internal const int TokenLifetimeDays = 7;

        /// <summary>
        /// Every appended clause must start with whitespace, since this text ends directly after
        /// the alias O. The column aliases match Organization property names for Dapper.
        /// </summary>
        private const string SelectOrganizations = @"
SELECT O.[organization_id]          as Id
      ,O.[name]                     as Name
      ,O.[display_name]             as DisplayName
      ,O.[organization_key]         as OrganizationKey
      ,O.[influx_region]            as InfluxRegion
      ,O.[valid_to]                 as ValidTo
      ,O.[grafana_api_key]          as GrafanaApiKey
      ,O.[influxdb_connectionkey]   as InfluxDBConnectionKey
      ,O.[sqldb_connectionkey]      as SqlDBConnectionKey
FROM [dbo].[Organizations] as O";

        private readonly string _connectionString;

        public OrganizationsRepository(IConfiguration configuration)
        {
            // In a container the connection string comes only from
            // mssql_cyravanapp_connection_string. A missing value leaves it empty, which fails on
            // first use rather than here.
            _connectionString = configuration.GetConnectionString("DefaultConnection") ?? string.Empty;
            if (System.Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            {
                _connectionString = configuration["mssql_cyravanapp_connection_string"] ?? string.Empty;
            }
        }

        public async Task<IEnumerable<Organization>> GetOrganizationsByUserAsync(string userId)
        {
            // This returns only organizations the user belongs to, ordered by display name.
            string sql = SelectOrganizations + @"
JOIN [dbo].[UserOrganizations] as UO ON UO.organization_id = O.organization_id
JOIN [dbo].[Users] as U ON U.user_id = UO.user_id
WHERE U.aspnet_id = @userId
ORDER BY O.display_name";
            using SqlConnection connection = new SqlConnection(_connectionString);
            return await connection.QueryAsync<Organization>(sql, new { userId });
        }

        public async Task<IEnumerable<Organization>> GetOrganizationsByUserEmailAsync(string email)
        {
            string sql = SelectOrganizations + @"
JOIN [dbo].[UserOrganizations] as UO ON UO.organization_id = O.organization_id
JOIN [dbo].[Users] as U ON U.user_id = UO.user_id
WHERE U.email = @email
ORDER BY O.display_name";
            using SqlConnection connection = new SqlConnection(_connectionString);
            return await connection.QueryAsync<Organization>(sql, new { email });
        }

        public async Task<IEnumerable<Organization>> GetAllAsync()
        {
            using SqlConnection connection = new SqlConnection(_connectionString);
            return await connection.QueryAsync<Organization>(SelectOrganizations + " ORDER BY O.display_name");
        }

        /// <summary>
        /// Null when no organization has this id.
        /// </summary>
        public async Task<Organization> GetAsync(int organizationId)
        {
            using SqlConnection connection = new SqlConnection(_connectionString);
            return await connection.QueryFirstOrDefaultAsync<Organization>(SelectOrganizations + " WHERE O.organization_id = @organizationId", new { organizationId });
        }

        /// <summary>
        /// Null when no organization has this name.
        /// </summary>
        public async Task<Organization> GetAsync(string organizationName)
        {
            using SqlConnection connection = new SqlConnection(_connectionString);
            // With no ORDER BY, duplicate names return whichever row comes first.
            return await connection.QueryFirstOrDefaultAsync<Organization>(SelectOrganizations + " WHERE O.name = @organizationName", new { organizationName });
        }

        public async Task<int> GetCurrentOrganizationByUserAsync(string userId)
        {
            const string sql = "SELECT [current_organization] FROM [dbo].[Users] WHERE [aspnet_id] = @userId";
            using SqlConnection connection = new SqlConnection(_connectionString);
            // An unknown user and a NULL current organization both give 0.
            return await connection.QueryFirstOrDefaultAsync<int?>(sql, new { userId }) ?? 0;
        }

        public async Task<int> GetCurrentOrganizationByUserEmailAsync(string email)
        {
            const string sql = "SELECT [current_organization] FROM [dbo].[Users] WHERE [email] = @email";
            using SqlConnection connection = new SqlConnection(_connectionString);
            return await connection.QueryFirstOrDefaultAsync<int?>(sql, new { email }) ?? 0;
        }

        public async Task SetDisplayNameAsync(int organizationId, string displayName)
        {
            // An unknown id updates nothing and raises no error.
            const string sql = "UPDATE [dbo].[Organizations] SET [display_name] = @displayName WHERE [organization_id] = @organizationId";
            using SqlConnection connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, new { organizationId, displayName });
        }

        public async Task SetCurrentOrganizationByUserAsync(string userId, int organizationId)
        {
            const string sql = "UPDATE [dbo].[Users] SET [current_organization] = @organizationId WHERE [aspnet_id] = @userId";
            using SqlConnection connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, new { userId, organizationId });
        }

        /// <summary>
        /// A user already in the organization keeps one membership row; its owner flag is updated.
        /// </summary>
        public async Task AddUserToOrganizationAsync(string userId, int organizationId, bool setCurrent, bool isOwner = false)
        {
            // An unknown userId leaves @user_id NULL; the EXISTS check then finds nothing and the
            // INSERT runs with a NULL user. The current organization is set after the membership
            // row is written.
            const string sql = @"
DECLARE @user_id INT = (SELECT [user_id] FROM [dbo].[Users] WHERE [aspnet_id] = @userId);

IF EXISTS (SELECT 1 FROM [dbo].[UserOrganizations] WHERE [user_id] = @user_id AND [organization_id] = @organizationId)
    UPDATE [dbo].[UserOrganizations] SET [is_owner] = @isOwner
     WHERE [user_id] = @user_id AND [organization_id] = @organizationId;
ELSE
    INSERT INTO [dbo].[UserOrganizations] ([user_id], [organization_id], [is_owner])
    VALUES (@user_id, @organizationId, @isOwner);

IF @setCurrent = 1
    UPDATE [dbo].[Users] SET [current_organization] = @organizationId WHERE [user_id] = @user_id;";
            using SqlConnection connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, new { userId, organizationId, setCurrent, isOwner });
        }

        public async Task RemoveUserFromOrganizationAsync(string userId, int organizationId)
        {
            // Users.current_organization is left unchanged and may still point at this
            // organization.
            const string sql = @"
DELETE UO FROM [dbo].[UserOrganizations] as UO
JOIN [dbo].[Users] as U ON U.user_id = UO.user_id
WHERE U.aspnet_id = @userId AND UO.organization_id = @organizationId";
            using SqlConnection connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, new { userId, organizationId });
        }

        public async Task InsertOrganizationTokenAsync(int organizationId, Guid token)
        {
            // The email stays NULL until UpdateJoinOrganizationTokenEmail sets it. Such tokens are
            // left out of GetPendingInvitationEmails.
            const string sql = @"
INSERT INTO [dbo].[OrganizationTokens] ([token], [organization_id], [email], [creation_date_utc])
VALUES (@token, @organizationId, NULL, GETUTCDATE())";
            using SqlConnection connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, new { organizationId, token });
        }

        public async Task UpdateJoinOrganizationTokenEmail(Guid token, string inviteEmail)
        {
            const string sql = "UPDATE [dbo].[OrganizationTokens] SET [email] = @inviteEmail WHERE [token] = @token";
            using SqlConnection connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, new { token, inviteEmail });
        }

        public async Task<IEnumerable<string>> GetPendingInvitationEmails(int organizationId)
        {
            // Tokens past their lifetime still appear here until DeleteOldTokensAsync removes
            // them.
            const string sql = @"
SELECT [email] FROM [dbo].[OrganizationTokens]
WHERE [organization_id] = @organizationId AND [email] IS NOT NULL
ORDER BY [email]";
            using SqlConnection connection = new SqlConnection(_connectionString);
            return await connection.QueryAsync<string>(sql, new { organizationId });
        }

        public async Task DeleteTokenAsync(Guid token)
        {
            const string sql = "DELETE FROM [dbo].[OrganizationTokens] WHERE [token] = @token";
            using SqlConnection connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, new { token });
        }

        public async Task<int> DeleteOldTokensAsync()
        {
            // This returns the number of tokens removed. For example, with 7 days a token created
            // 7 days and 1 minute ago is removed, while one created 6 days and 23 hours ago stays.
            const string sql = "DELETE FROM [dbo].[OrganizationTokens] WHERE [creation_date_utc] < DATEADD(day, -@days, GETUTCDATE())";
            using SqlConnection connection = new SqlConnection(_connectionString);
            return await connection.ExecuteAsync(sql, new { days = TokenLifetimeDays });
        }

        /// <summary>
        /// Null when the token is unknown.
        /// </summary>
        public async Task<Organization> GetOrganizationByTokenAsync(Guid token)
        {
            string sql = SelectOrganizations + @"
JOIN [dbo].[OrganizationTokens] as T ON T.organization_id = O.organization_id
WHERE T.token = @token";
            using SqlConnection connection = new SqlConnection(_connectionString);
            // Token age is not checked here; an old token still resolves until it is purged.
            return await connection.QueryFirstOrDefaultAsync<Organization>(sql, new { token });
        }

        public async Task<string> GetTokenEmailAsync(Guid token)
        {
            const string sql = "SELECT [email] FROM [dbo].[OrganizationTokens] WHERE [token] = @token";
            using SqlConnection connection = new SqlConnection(_connectionString);
            // This returns null both for an unknown token and for a token without an email.
            return await connection.QueryFirstOrDefaultAsync<string>(sql, new { token });
        }

        /// <summary>
        /// The tokens sent to this email for the organization are replaced by a new one.
        /// </summary>
        public async Task<Guid> ResetTokenAsync(int organizationId, string email)
        {
            Guid token = Guid.NewGuid();
            // All earlier tokens for this organization and email are removed, so links sent before
            // stop resolving. The delete and insert run in one batch without a declared
            // transaction.
            const string sql = @"
DELETE FROM [dbo].[OrganizationTokens] WHERE [organization_id] = @organizationId AND [email] = @email;
INSERT INTO [dbo].[OrganizationTokens] ([token], [organization_id], [email], [creation_date_utc])
VALUES (@token, @organizationId, @email, GETUTCDATE());";
            using SqlConnection connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, new { organizationId, email, token });
            return token;
        }

        /// <summary>
        /// Counts one more access of the user to their current organization.
        /// </summary>
        public async Task IncrementOrganizationAccessCounterAsync(string aspNetUserId)
        {
            // Only the membership row of the user's current organization is counted. A user with
            // no current organization, or no membership in it, updates nothing. A NULL counter
            // starts from 0.
            const string sql = @"
UPDATE UO SET [access_count] = ISNULL(UO.[access_count], 0) + 1
FROM [dbo].[UserOrganizations] as UO
JOIN [dbo].[Users] as U ON U.user_id = UO.user_id AND U.current_organization = UO.organization_id
WHERE U.aspnet_id = @aspNetUserId";
            using SqlConnection connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, new { aspNetUserId });
        }

        public async Task<int> GetAccessCountAsync(int organizationId, string userId)
        {
            const string sql = @"
SELECT ISNULL(UO.[access_count], 0)
FROM [dbo].[UserOrganizations] as UO
JOIN [dbo].[Users] as U ON U.user_id = UO.user_id
WHERE U.aspnet_id = @userId AND UO.organization_id = @organizationId";
            using SqlConnection connection = new SqlConnection(_connectionString);
            // This returns 0 both for no membership and for a counter never set.
            return await connection.QueryFirstOrDefaultAsync<int?>(sql, new { organizationId, userId }) ?? 0;
        }

        /// <summary>
        /// Organizations owned by the user and created since the start of the current UTC day.
        /// </summary>
        public async Task<int> CountOrganizationsCreatedTodayAsync(string aspNetUserId)
        {
            // CAST to date gives midnight UTC today. For example, at 15:00 UTC this counts
            // organizations created since 00:00 UTC, and only those the user owns.
            const string sql = @"
SELECT COUNT(*)
FROM [dbo].[Organizations] as O
JOIN [dbo].[UserOrganizations] as UO ON UO.organization_id = O.organization_id AND UO.is_owner = 1
JOIN [dbo].[Users] as U ON U.user_id = UO.user_id
WHERE U.aspnet_id = @aspNetUserId
  AND O.creation_date_utc >= CAST(GETUTCDATE() AS date)";
            using SqlConnection connection = new SqlConnection(_connectionString);
            return await connection.ExecuteScalarAsync<int>(sql, new { aspNetUserId });
        }

        public async Task<bool> IsOrganizationOwner(int organizationId, string userId)
        {
            const string sql = @"
SELECT COUNT(*)
FROM [dbo].[UserOrganizations] as UO
JOIN [dbo].[Users] as U ON U.user_id = UO.user_id
WHERE U.aspnet_id = @userId AND UO.organization_id = @organizationId AND UO.is_owner = 1";
            using SqlConnection connection = new SqlConnection(_connectionString);
            // This is true when any owner row exists.
            return await connection.ExecuteScalarAsync<int>(sql, new { organizationId, userId }) > 0;
        }

        public async Task<List<OrganizationOwners>> GetAllOrganizationOwners()
        {
            const string sql = @"
SELECT O.organization_id as OrganizationId
      ,O.name            as OrganizationName
      ,U.aspnet_id       as UserId
      ,U.email           as Email
FROM [dbo].[UserOrganizations] as UO
JOIN [dbo].[Users] as U ON U.user_id = UO.user_id
JOIN [dbo].[Organizations] as O ON O.organization_id = UO.organization_id
WHERE UO.is_owner = 1
ORDER BY O.name, U.email";
            using SqlConnection connection = new SqlConnection(_connectionString);
            return (await connection.QueryAsync<OrganizationOwners>(sql)).ToList();
        }

        /// <summary>
        /// Null when the organization has no billing details.
        /// </summary>
        public async Task<BillingDetails> GetBillingDetailsAsyncId(int Id)
        {
            const string sql = @"
SELECT [organization_id] as OrganizationId
      ,[company_name]    as CompanyName
      ,[address1]        as Address1
      ,[address2]        as Address2
      ,[city]            as City
      ,[zip_code]        as ZipCode
      ,[state]           as State
      ,[province]        as Province
      ,[country]         as Country
      ,[certified_email] as CertifiedEmail
      ,[sdi]             as SDI
FROM [dbo].[BillingDetails]
WHERE [organization_id] = @Id";
            using SqlConnection connection = new SqlConnection(_connectionString);
            return await connection.QueryFirstOrDefaultAsync<BillingDetails>(sql, new { Id });
        }

        public async Task UpdateBillingDetailsAsync(BillingDetails Input)
        {
            // This only updates. With no row for the organization nothing changes, and
            // InsertBillingDetailsAsync is needed instead.
            const string sql = @"
UPDATE [dbo].[BillingDetails]
   SET [company_name] = @CompanyName
      ,[address1] = @Address1
      ,[address2] = @Address2
      ,[city] = @City
      ,[zip_code] = @ZipCode
      ,[state] = @State
      ,[province] = @Province
      ,[country] = @Country
      ,[certified_email] = @CertifiedEmail
      ,[sdi] = @SDI
 WHERE [organization_id] = @OrganizationId";
            using SqlConnection connection = new SqlConnection(_connectionString);
            // Dapper takes each @parameter from the property of Input with the same name.
            await connection.ExecuteAsync(sql, Input);
        }

        public async Task InsertBillingDetailsAsync(BillingDetails Input)
        {
            const string sql = @"
INSERT INTO [dbo].[BillingDetails]
           ([organization_id], [company_name], [address1], [address2], [city], [zip_code]
           ,[state], [province], [country], [certified_email], [sdi])
     VALUES
           (@OrganizationId, @CompanyName, @Address1, @Address2, @City, @ZipCode
           ,@State, @Province, @Country, @CertifiedEmail, @SDI)";
            using SqlConnection connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, Input);
        }

        public async Task<bool> BillingDetailsPresent(int Id)
        {
            const string sql = "SELECT COUNT(*) FROM [dbo].[BillingDetails] WHERE [organization_id] = @Id";
            using SqlConnection connection = new SqlConnection(_connectionString);
            return await connection.ExecuteScalarAsync<int>(sql, new { Id }) > 0;
        }

        public async Task<List<string>> GetTimezonesInOrganizationAsync(int organizationId)
        {
            // Settings is joined on Users.aspnet_id, not user_id. Users without settings or with a
            // NULL timezone add nothing.
            const string sql = @"
SELECT DISTINCT S.[timezone]
FROM [dbo].[UserOrganizations] as UO
JOIN [dbo].[Users] as U ON U.user_id = UO.user_id
JOIN [dbo].[Settings] as S ON S.user_id = U.aspnet_id
WHERE UO.organization_id = @organizationId AND S.[timezone] IS NOT NULL";
            using SqlConnection connection = new SqlConnection(_connectionString);
            return (await connection.QueryAsync<string>(sql, new { organizationId })).ToList();
        }

        /// <summary>
        /// A user without settings has the default timezone of <see cref="Settings"/>.
        /// </summary>
        public async Task<string> GetUserTimezoneAsync(string email)
        {
            const string sql = @"
SELECT TOP (1) S.[timezone]
FROM [dbo].[Users] as U
JOIN [dbo].[Settings] as S ON S.user_id = U.aspnet_id
WHERE U.email = @email";
            using SqlConnection connection = new SqlConnection(_connectionString);
            // A stored NULL timezone falls back to the default, just as a missing row does.
            return await connection.QueryFirstOrDefaultAsync<string>(sql, new { email }) ?? new Settings().TimeZone;
        }

        /// <summary>
        /// Ties go to the alphabetically first timezone; an organization whose users have no
        /// settings gets the default timezone of <see cref="Settings"/>.
        /// </summary>
        public async Task<string> GetMostCommonTimezoneInOrganizationAsync(int organizationId)
        {
            // For example, three members on one timezone and two on another give the first. At two
            // and two, the alphabetically first wins, by the column's collation.
            const string sql = @"
SELECT TOP (1) S.[timezone]
FROM [dbo].[UserOrganizations] as UO
JOIN [dbo].[Users] as U ON U.user_id = UO.user_id
JOIN [dbo].[Settings] as S ON S.user_id = U.aspnet_id
WHERE UO.organization_id = @organizationId AND S.[timezone] IS NOT NULL
GROUP BY S.[timezone]
ORDER BY COUNT(*) DESC, S.[timezone]";
            using SqlConnection connection = new SqlConnection(_connectionString);
            return await connection.QueryFirstOrDefaultAsync<string>(sql, new { organizationId }) ?? new Settings().TimeZone;
        }
    }
}
