/*
 * Dapper-based data access for per-user Settings rows holding a theme and a time zone, kept in the
 * main application database. Every method opens its own SqlConnection and disposes it when the
 * method returns, so no connection or transaction is shared between calls. The SQL aliases the
 * snake_case columns to the Settings property names, which is what lets Dapper fill the objects.
 * UpdateAsync works as an upsert keyed on user_id, so it can be called whether or not the user
 * already has a row.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Alnorel.CyraVan.Core.App.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Data
{
    internal class SettingsRepository : ISettingsRepository
    {
        private readonly string _connectionString;

        public SettingsRepository(IConfiguration configuration)
        {
            // The connection string is fixed once here; a missing entry becomes an empty string,
            // which fails only later, when a query tries to open the connection.
            _connectionString = configuration.GetConnectionString("DefaultConnection") ?? string.Empty;
            // Inside a container the value under mssql_cyravanapp_connection_string replaces
            // DefaultConnection entirely, even when that key is absent.
            if (System.Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            {
                _connectionString = configuration["mssql_cyravanapp_connection_string"] ?? string.Empty;
            }
        }

        public async Task<IEnumerable<Settings>> GetAllAsync()
        {
            const string sql = @"
SELECT 
    id          as Id,
    user_id     as UserId,
    theme       as Theme,
    timezone    as TimeZone
FROM Settings";
            using SqlConnection connection = new SqlConnection(_connectionString);
            return await connection.QueryAsync<Settings>(sql);
        }

        public async Task<Settings?> GetAsync(Guid id)
        {
            const string sql = @"
SELECT 
    id          as Id,
    user_id     as UserId,
    theme       as Theme,
    timezone    as TimeZone
FROM Settings
WHERE id = @id";
            using SqlConnection connection = new SqlConnection(_connectionString);
            return await connection.QueryFirstOrDefaultAsync<Settings>(sql, new { id });
        }

        public async Task<Settings?> GetByUserAsync(string userId)
        {
            const string sql = @"
SELECT 
    id          as Id,
    user_id     as UserId,
    theme       as Theme,
    timezone    as TimeZone
FROM Settings
WHERE user_id = @userId";
            using SqlConnection connection = new SqlConnection(_connectionString);
            return await connection.QueryFirstOrDefaultAsync<Settings>(sql, new { userId });
        }

        public async Task InsertAsync(Settings entity)
        {
            // An empty Guid gets a fresh id before the insert, and the caller sees the new id on
            // the same entity object.
            if (entity.Id == Guid.Empty)
            {
                entity.Id = Guid.NewGuid();
            }

            const string sql = @"
INSERT INTO Settings (id, user_id, theme, timezone)
VALUES (@Id, @UserId, @Theme, @TimeZone)";
            using SqlConnection connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, entity);
        }

        public async Task UpdateAsync(Settings entity)
        {
            if (entity.Id == Guid.Empty)
            {
                entity.Id = Guid.NewGuid();
            }

            // Rows are matched on user_id, not id; the INSERT runs only when the UPDATE changed no
            // row, so the Id filled in above is used just in that branch.
            const string sql = @"
UPDATE Settings 
SET 
    theme = @Theme,
    timezone = @TimeZone
WHERE user_id = @UserId;

IF @@ROWCOUNT = 0
    INSERT INTO Settings (id, user_id, theme, timezone)
    VALUES (@Id, @UserId, @Theme, @TimeZone)
";
			using SqlConnection connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, entity);
        }

        public async Task DeleteAsync(Guid id)
        {
            const string sql = @"
DELETE FROM Settings 
WHERE user_id = @id";
            using SqlConnection connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, new { id });
        }
    }
}
