/*
 * Keeps organization-wide settings in the OrganizationProperties table: a logo for each of the
 * light and dark themes, and a default-acknowledged-sysadmin flag. The writes treat the table as
 * holding a single row, updating every existing row or inserting one when the table is empty. Each
 * call opens its own connection. Every method catches any exception and reports it only as false
 * or null.
 */
namespace Alnorel.CyraVan.Core.App.Data
{
    using Dapper;
    using Microsoft.Data.SqlClient;
    using Alnorel.CyraVan.Core.App.Entities;
    using Alnorel.CyraVan.Core.Util;
    using System.Text.Json;
    using System.Threading.Tasks;

    public class ProfileCustomizerRepository : IProfileCustomizerRepository
    {
        private readonly string _connectionString;

        public ProfileCustomizerRepository(SqlConnectionInfo connectionInfo)
        {
            _connectionString = connectionInfo.ConnectionString;
        }

        public async Task<bool> SaveOrganizationLogo(byte[] logoBytes, bool isDarkTheme)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                // The CASE expressions replace only the column for the chosen theme and keep the
                // other one. The UPDATE has no WHERE, so if there are several rows, all of them
                // change. On the first insert, the other theme's column is NULL.
                await connection.ExecuteAsync(@"
            IF EXISTS (SELECT 1 FROM [dbo].[OrganizationProperties])
            BEGIN
                UPDATE [dbo].[OrganizationProperties]
                SET logo_light = CASE WHEN @IsDarkTheme = 0 THEN @LogoBytes ELSE logo_light END,
                    logo_dark = CASE WHEN @IsDarkTheme = 1 THEN @LogoBytes ELSE logo_dark END
            END
            ELSE
            BEGIN
                INSERT INTO [dbo].[OrganizationProperties] (logo_light, logo_dark)
                VALUES (CASE WHEN @IsDarkTheme = 0 THEN @LogoBytes ELSE NULL END,
                        CASE WHEN @IsDarkTheme = 1 THEN @LogoBytes ELSE NULL END)
            END",
                    new { LogoBytes = logoBytes, IsDarkTheme = isDarkTheme });
                return true;
            }
            catch
            {
                // Any failure, including a connection error, comes back as false, and the
                // exception is dropped.
                return false;
            }
        }

        public async Task<byte[]> GetOrganizationLogo(bool isDarkTheme)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                // With no ORDER BY or TOP, the first row returned is used. No row, a NULL column
                // and an error all give null, so callers cannot tell them apart.
                return await connection.QueryFirstOrDefaultAsync<byte[]>(@"
                SELECT CASE 
                    WHEN @IsDarkTheme = 1 THEN logo_dark 
                    ELSE logo_light 
                END 
                FROM [dbo].[OrganizationProperties]",
                    new { IsDarkTheme = isDarkTheme });
            }
            catch
            {
                return null;
            }
        }

        public async Task<bool> GetGlobalAcknowledgeSysAdmin()
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                // ?? false turns a missing row or a NULL column into false, the same result an
                // error gives.
                return await connection.QueryFirstOrDefaultAsync<bool?>(@"
                    SELECT TOP 1 default_acknowledged_sysadmin
                    FROM [dbo].[OrganizationProperties]") ?? false;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> SetGlobalAcknowledgeSysAdmin(bool value)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                // This uses the same update-or-insert pattern as SaveOrganizationLogo, and an
                // insert here sets only this column.
                await connection.ExecuteAsync(@"
                    IF EXISTS (SELECT 1 FROM [dbo].[OrganizationProperties])
                    BEGIN
                        UPDATE [dbo].[OrganizationProperties]
                        SET default_acknowledged_sysadmin = @Value
                    END
                    ELSE
                    BEGIN
                        INSERT INTO [dbo].[OrganizationProperties] (default_acknowledged_sysadmin)
                        VALUES (@Value)
                    END",
                    new { Value = value });
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
