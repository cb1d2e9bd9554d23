/*
 * Reads and writes rows of the Licenses table through Dapper and plain SqlClient, opening a new
 * SqlConnection for each call. Methods that take an organizationId first call
 * Organization.LoadById against the central store, then work on the connection string of the
 * organisation it returns. The parameterless methods use the connection string given to the
 * constructor. Batch creation and renewal run inside one transaction that is rolled back and
 * rethrown on any failure. The row with the fixed all-f license_id, inserted by
 * CreateOrganizationLicenseAsync, is the organization license that the expiry query and the
 * presence check look up by that id while it is unexpired.
 */
using Dapper;
using Alnorel.CyraVan.Core.App.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Alnorel.CyraVan.Core.Compliance;
using Alnorel.CyraVan.Core.Util;
using Microsoft.Extensions.Configuration;
namespace Alnorel.CyraVan.Core.App.Data
{
    /// <summary>
    /// Two databases are involved: _connectionString is the current organisation's store, while
    /// _cyravanConnectionString reaches the central store that Organization.LoadById reads to find
    /// each organisation's own database.
    /// </summary>
    internal class LicenseRepository : ILicenseRepository
    {
        /// <summary>
        /// Column list shared by GetAllAsync and GetAsync, which appends a WHERE clause, so it must
        /// end without any trailing clause. Name falls back to the license_id text when
        /// display_name is NULL, so a row with no display name shows its GUID as Name.
        /// </summary>
        private const string SelectLicenses = @"
SELECT 
    l.license_id   AS Id
    ,l.valid_to     AS Validity
    ,ISNULL(l.display_name,CAST(l.license_id AS nvarchar(36))) AS Name
    ,l.enabled as IsEnabled
FROM [dbo].[Licenses] AS l";

        /// <summary>
        /// Used by GetAllAsync, GetLicenseUsageAsync, IsOrganizationLicensePresent and the
        /// single-row methods at the end of the class, never by the methods that take an
        /// organizationId.
        /// </summary>
        private readonly string _connectionString;
        private readonly string _cyravanConnectionString;

        public LicenseRepository(SqlConnectionInfo connectionInfo, IConfiguration configuration)
        {
            _connectionString = connectionInfo.ConnectionString;
            _cyravanConnectionString = configuration.GetConnectionString("DefaultConnection");

            // Inside a container the central connection string comes from the
            // mssql_cyravanapp_connection_string setting and replaces DefaultConnection entirely,
            // so both must be kept in step across deployments.
            if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            {
                _cyravanConnectionString = configuration["mssql_cyravanapp_connection_string"];
            }
        }

        public async Task<IEnumerable<License>> GetAllAsync()
        {
            using var connection = new SqlConnection(_connectionString);
            // Dapper opens the closed connection for the query and closes it afterwards; results
            // are buffered by default, so the sequence stays readable after the connection is
            // disposed.
            return await connection.QueryAsync<License>(SelectLicenses);
        }

        public async Task<IEnumerable<LicenseUsageInfo>> GetLicenseUsageAsync()
        {
            using var connection = new SqlConnection(_connectionString);
            // Reads one LicenseUsage row per server, ordered by root name, then Azure pool, then
            // server name, so servers sharing a root and pool come out next to each other.
            var sql = "SELECT \r\n    server_id as ServerId,\r\n    server_name as ServerName,\r\n    engine_edition as EngineEdition,\r\n    root_name as RootName,\r\n    azure_pool as AzurePool,\r\n    rank_in_server as RankInServer,\r\n    license_weight as LicenseWeight,\r\n    licenses_used as LicensesUsed,\r\n    available_licenses as AvailableLicenses,\r\n    enabled as Enabled\r\nFROM LicenseUsage\r\nORDER BY root_name, azure_pool, server_name";
            return await connection.QueryAsync<LicenseUsageInfo>(sql);
        }

        /// <summary>
        /// Returns the new ids in creation order. A quantity of zero or less skips the loop,
        /// commits an empty transaction and returns an empty list.
        /// </summary>
        public async Task<List<Guid>> CreateLicensesAsync(int organizationId, int quantity)
        {
            List<Guid> newLicenseIds = new();
            // Load the organization
            var org = Organization.LoadById(_cyravanConnectionString, organizationId);
            await using (var connection = new SqlConnection(org.SqlConnectionInfo.ConnectionString))
            {
                await connection.OpenAsync();
                await using (SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync())
                {
                    try
                    {
                        for (int i = 0; i < quantity; i++)
                        {
                            // The id is made on the client so it can be returned without reading
                            // it back. It is also written as display_name, so these licenses show
                            // their GUID as Name. valid_to is one year after the server's UTC time
                            // at insert.
                            Guid newId = Guid.NewGuid();
                            // Create the licenses on the database
                            var sql = @"
                        INSERT INTO [dbo].[Licenses]
                               ([license_id]
                               ,[valid_to]
                               ,[display_name]
                               ,[enabled])
                         VALUES
                               (@id
                               , DATEADD(year, 1, GETUTCDATE())
                               ,@id
                               ,1)";
                            // The transaction must be passed on every command, because SqlClient
                            // rejects a command on a connection with a pending local transaction
                            // unless the command is enlisted in it.
                            await connection.ExecuteAsync(sql,
                                new { id = newId },
                                transaction
                            );
                            newLicenseIds.Add(newId);
                        }
                        await transaction.CommitAsync();
                    }
                    catch (Exception)
                    {
                        // A failed insert undoes the earlier inserts of the batch, so either all
                        // requested licenses exist or none do. The exception then propagates and
                        // no id list is returned.
                        await transaction.RollbackAsync();
                        throw;
                    }
                }
                await connection.CloseAsync();
            }
            return newLicenseIds;
        }

        /// <summary>
        /// Extends each listed license by one year from its current valid_to, not from today: a
        /// license ending three months from now will end one year and three months from now. An id
        /// with no matching row updates nothing and raises no error. An empty list commits an empty
        /// transaction.
        /// </summary>
        public async Task RenewLicensesAsync(int organizationId, IEnumerable<Guid> licenses)
        {
            var org = Organization.LoadById(_cyravanConnectionString, organizationId);
            using (var connection = new SqlConnection(org.SqlConnectionInfo.ConnectionString))
            {
                await connection.OpenAsync();
                using (var transaction = await connection.BeginTransactionAsync())
                {
                    try
                    {
                        foreach (Guid licenseId in licenses)
                        {
                            var sql = @"
UPDATE [dbo].[Licenses]
    SET [valid_to] = DATEADD(year, 1, [valid_to])
WHERE [license_id] = @id";
                            await connection.ExecuteAsync(sql, new { id = licenseId }, transaction);
                        }
                        await transaction.CommitAsync();
                    }
                    catch (Exception)
                    {
                        await transaction.RollbackAsync();
                        throw;
                    }
                }
                await connection.CloseAsync();
            }
        }

        /// <summary>
        /// Returns enabled licenses whose valid_to equals exactly the date 14, 7 or 1 day after
        /// today's UTC date. A license due in 10 days matches none of the three checkpoints and is
        /// left out.
        /// </summary>
        public async Task<List<License>> GetExpiringLicensesAsync(int organizationId)
        {
            
            List<License> expiredLicenses = new List<License>();
            var org = Organization.LoadById(_cyravanConnectionString, organizationId);
            using(SqlConnection connection = new SqlConnection(org.SqlConnectionInfo.ConnectionString))
            {
                await connection.OpenAsync();
                string query = @"
                                SELECT L.display_name AS Name, L.valid_to as ValidTo
                                FROM Licenses AS L
                                WHERE (L.valid_to = DATEADD(week, 2, CAST(GETUTCDATE() AS date))
                                   OR L.valid_to = DATEADD(week, 1, CAST(GETUTCDATE() AS date))
                                   OR L.valid_to = DATEADD(day, 1, CAST(GETUTCDATE() AS date)))
                                   AND L.enabled = 1";
                string licenseCheckQuery = @"
                                SELECT enabled 
                                FROM [dbo].[Licenses]
                                WHERE license_id =  'ffffffff-ffff-ffff-ffff-ffffffffffff'
                                AND valid_to > GETUTCDATE()";
                // Reads the enabled column of the unexpired organization license. No row yields
                // false, and so does a row that is present but disabled.
                var isLicensePresent = await connection.ExecuteScalarAsync<bool>(licenseCheckQuery);
                if (isLicensePresent)
                {
                    // When that license is present, the result is narrowed to the organization
                    // license alone, so other licenses reaching a checkpoint are not returned.
                    query += @" AND L.license_id = 'ffffffff-ffff-ffff-ffff-ffffffffffff'";
                }
                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    using (SqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Only Name and Validity are filled; Id and IsEnabled keep their
                            // default values.
                            expiredLicenses.Add(new License
                            {
                                Name = reader["Name"].ToString(),
                                Validity = (DateTime)reader["ValidTo"],
                            });
                        }
                    }
                }
                // Close the connection
                await connection.CloseAsync();
            }

            return expiredLicenses;
        }

        // returns all licenses for particular orgainzation
        public async Task<IEnumerable<License>> GetLicensesFromOrgIdAsync(int organizationId)
        {
            var org = Organization.LoadById(_cyravanConnectionString, organizationId);
            using (var connection = new SqlConnection(org.SqlConnectionInfo.ConnectionString))
            {
                await connection.OpenAsync();

                // Same columns as SelectLicenses but without the NULL fallback, so Name can be
                // null here. The query runs against the organisation's own database rather than
                // _connectionString.
                var query = @"SELECT [license_id] as Id
                                    ,[valid_to] as Validity
                                    ,[display_name] as Name
                                    ,[enabled] as IsEnabled
                                FROM [dbo].[Licenses]
            ";
                var Licenses = await connection.QueryAsync<License>(query);
                await connection.CloseAsync();
                return Licenses;
            }

        }

        /// <summary>
        /// The connection is never opened explicitly; Dapper opens and closes it around the update.
        /// An unknown id changes no row and raises no error.
        /// </summary>
        public async Task SetLicenseEnable(int organizationId, Guid id, bool enable)
        {

            var org = Organization.LoadById(_cyravanConnectionString, organizationId);
            using (var connection = new SqlConnection(org.SqlConnectionInfo.ConnectionString))
            {
                var sql = @"
                                UPDATE [dbo].[Licenses]
                                SET [enabled] = @Enable
                                WHERE [license_id] = @Id";
                await connection.ExecuteAsync(sql, new { Id = id, Enable = enable });
            }


        }

        /// <summary>
        /// Inserts the organization license with the fixed all-f id, valid for one year from the
        /// UTC time of insert. Every exception, whether from LoadById, opening the connection or
        /// the insert, is caught and reported as false, so callers only learn that it did not
        /// succeed.
        /// </summary>
        public async Task<bool> CreateOrganizationLicenseAsync(int organizationId)
        {
            try
            {
                var org = Organization.LoadById(_cyravanConnectionString, organizationId);
                using (var connection = new SqlConnection(org.SqlConnectionInfo.ConnectionString))
                {
                    await connection.OpenAsync();

                    var query = @"
                            INSERT INTO [dbo].[Licenses]
                                   ([license_id]
                                   ,[valid_to]
                                   ,[display_name]
                                   ,[enabled])
                             VALUES
                                   ('ffffffff-ffff-ffff-ffff-ffffffffffff'
                                   , DATEADD(year, 1, GETUTCDATE())
                                   ,'Organization License'
                                   ,1)";

                    using (var command = new SqlCommand(query, connection))
                    {
                        int rowsAffected = await command.ExecuteNonQueryAsync();
                        return rowsAffected > 0; // Returns true if at least one row was inserted
                    }
                }
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Queries _connectionString, not an organisation chosen by id. Returns true only when the
        /// organization license row exists, its valid_to is later than the current UTC time and it
        /// is enabled.
        /// </summary>
        public async Task<bool> IsOrganizationLicensePresent()
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                var query = @"
            SELECT enabled 
            FROM [dbo].[Licenses]
            WHERE license_id =  'ffffffff-ffff-ffff-ffff-ffffffffffff'
                  AND valid_to > GETUTCDATE()";

                bool exists = await connection.ExecuteScalarAsync<bool>(query);
                return exists;
            }
        }
    
        public async Task<License> GetAsync(Guid id)
        {
            using var connection = new SqlConnection(_connectionString);
            var query = SelectLicenses + @"
WHERE l.license_id = @id";
            // QueryFirstOrDefaultAsync returns null when no row has this id. The ! only silences
            // the nullable warning, so callers still receive null.
            return (await connection.QueryFirstOrDefaultAsync<License>(query, new { id }))!;
        }

        public async Task InsertAsync(License entity)
        {
            using var connection = new SqlConnection(_connectionString);
            // Writes the entity's fields exactly as given, including Validity. Unlike
            // CreateLicensesAsync, nothing is defaulted here.
            await connection.ExecuteAsync(@"
INSERT INTO [dbo].[Licenses] ([license_id],[valid_to],[display_name],[enabled])
VALUES (@Id, @Validity, @Name, @IsEnabled)", new { entity.Id, entity.Validity, entity.Name, entity.IsEnabled });
        }

        public async Task UpdateAsync(License entity)
        {
            using var connection = new SqlConnection(_connectionString);
            // Overwrites all three data columns of the matching row; an unknown Id updates
            // nothing.
            await connection.ExecuteAsync(@"
UPDATE [dbo].[Licenses]
   SET [valid_to] = @Validity, [display_name] = @Name, [enabled] = @IsEnabled
 WHERE [license_id] = @Id", new { entity.Id, entity.Validity, entity.Name, entity.IsEnabled });
        }

        public async Task DeleteAsync(Guid id)
        {
            using var connection = new SqlConnection(_connectionString);
            // Deleting the organization license row makes IsOrganizationLicensePresent return
            // false afterwards.
            await connection.ExecuteAsync("DELETE FROM [dbo].[Licenses] WHERE [license_id] = @id", new { id });
        }
    }
}
