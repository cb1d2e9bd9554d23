/*
 * Reads, upserts, deletes and time-stamps rows of the basic-auth credential table through Dapper,
 * opening a new SqlConnection per call from a connection string fixed at construction. Hashes and
 * their format names are stored and returned as given; no hashing happens here, and usernames
 * reach SQL only as parameters.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

/// <summary>
/// Dapper-backed access to <c>dbo.BasicAuthCredentials</c>.
/// </summary>
public class BasicAuthCredentialsRepository : IBasicAuthCredentialsRepository
{
    /// <summary>
    /// The aliases match BasicAuthCredential property names for Dapper's name-based mapping;
    /// callers append a WHERE or ORDER BY after the FROM.
    /// </summary>
    private const string SelectColumns = @"
SELECT [username]      AS [Username]
      ,[password_hash] AS [PasswordHash]
      ,[hash_format]   AS [HashFormat]
      ,[created_at]    AS [CreatedAt]
      ,[updated_at]    AS [UpdatedAt]
      ,[last_used_at]  AS [LastUsedAt]
      ,[disabled_at]   AS [DisabledAt]
  FROM [dbo].[BasicAuthCredentials]";

    private readonly string _connectionString;

    public BasicAuthCredentialsRepository(IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("DefaultConnection")!;
        // In a container the app setting replaces DefaultConnection outright, with no fallback
        // when the setting is absent.
        if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            _connectionString = configuration["mssql_cyravanapp_connection_string"]!;
    }

    public async Task<BasicAuthCredential?> GetAsync(string username)
    {
        using var conn = new SqlConnection(_connectionString);
        // Null when no row has that username.
        return await conn.QueryFirstOrDefaultAsync<BasicAuthCredential>(
            SelectColumns + "\r\n WHERE [username] = @username", new { username });
    }

    public async Task<IEnumerable<BasicAuthCredential>> GetAllAsync()
    {
        using var conn = new SqlConnection(_connectionString);
        return await conn.QueryAsync<BasicAuthCredential>(SelectColumns + "\r\n ORDER BY [username]");
    }

    public async Task UpsertAsync(string username, string passwordHash, string hashFormat)
    {
        // Update first; insert when no row matched.
        const string sql = @"
UPDATE [dbo].[BasicAuthCredentials]
   SET [password_hash] = @passwordHash
      ,[hash_format]   = @hashFormat
      ,[updated_at]    = GETUTCDATE()
 WHERE [username] = @username;

IF @@ROWCOUNT = 0
    INSERT INTO [dbo].[BasicAuthCredentials] ([username], [password_hash], [hash_format])
    VALUES (@username, @passwordHash, @hashFormat);";
        using var conn = new SqlConnection(_connectionString);
        await conn.ExecuteAsync(sql, new { username, passwordHash, hashFormat });
    }

    public async Task DeleteAsync(string username)
    {
        using var conn = new SqlConnection(_connectionString);
        await conn.ExecuteAsync(
            @"DELETE FROM [dbo].[BasicAuthCredentials] WHERE [username] = @username", new { username });
    }

    /// <summary>
    /// Stamps last_used_at with the server's UTC time; an unknown username changes no rows and
    /// raises no error.
    /// </summary>
    public async Task TouchAsync(string username)
    {
        using var conn = new SqlConnection(_connectionString);
        await conn.ExecuteAsync(@"
UPDATE [dbo].[BasicAuthCredentials]
   SET [last_used_at] = GETUTCDATE()
 WHERE [username] = @username", new { username });
    }
}
