/*
 * Looks up and redeems discount codes in the SQL Server DiscountCodes table with Dapper, opening a
 * new connection for each call. The constructor settles the connection string once. Lookups alias
 * snake_case columns to DiscountCode property names so Dapper can map them. Redemption is one
 * conditional UPDATE whose row count tells the caller whether the claim succeeded.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Alnorel.CyraVan.Core.Util;
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data
{
    class DiscountCodesRepository : IDiscountCodesRepository
    {
        /// <summary>
        /// Set only in the constructor, and null if the chosen configuration key is absent.
        /// </summary>
        private readonly string? _connectionString;

        public DiscountCodesRepository(IConfiguration configuration, SqlConnectionInfo connectionInfo)
        {
            _connectionString = configuration.GetConnectionString("DefaultConnection");

            // Only the exact string "true" switches sources, and the container key then replaces
            // DefaultConnection even when it holds no value.
            if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            {
                _connectionString = configuration["mssql_cyravanapp_connection_string"];
            }
        }

        public Task DeleteAsync(Guid id)
        {
            throw new NotImplementedException();
        }

        public async Task<DiscountCode?> FindDiscountCodeAsync(string code)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(this._connectionString!))
                {
                    // Yields null when no row has this code; with several matching rows the first
                    // one the server returns wins, since the query has no ORDER BY.
                    return (await connection.QueryAsync<DiscountCode>(@"
                                SELECT [discount_id]       as [Id],
                                       [code]              as [Code],
                                       [perc_discount]     as [PercDiscount],
                                       [valid_to]          as [ValidTo],
                                       [date_created]      as [DateCreated],
                                       [stripe_code]       as [StripeCode],
                                       [used_by]           as [UsedBy],
                                       [used_date]         as [UsedDate]
                                FROM [dbo].[DiscountCodes]
                                WHERE code = @code", new
                    {
                        code = code
                    })).FirstOrDefault();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public Task<IEnumerable<DiscountCode>> GetAllAsync()
        {
            throw new NotImplementedException();
        }

        public Task<DiscountCode> GetAsync(Guid id)
        {
            throw new NotImplementedException();
        }

        public Task InsertAsync(DiscountCode entity)
        {
            throw new NotImplementedException();
        }

        public async Task<bool> RedeemCodeAsync(string redeemCode, string userId)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(this._connectionString!))
                {
                    // Claims the code only if it is unused and valid_to has not passed in UTC; a
                    // valid_to equal to the current UTC time still qualifies because of >=. A
                    // second redemption matches no row because used_by is no longer NULL.
                    int affected = await connection.ExecuteAsync(@"
                                UPDATE [dbo].[DiscountCodes]
                                SET [used_by] = @userId,
                                    [used_date] = GETUTCDATE()
                                WHERE [code] = @redeemCode AND [used_by] IS NULL AND [valid_to] >= GETUTCDATE()", new
                    {
                        redeemCode = redeemCode,
                        userId = userId
                    });

                    // One updated row means success, while zero covers unknown, already used and
                    // expired codes alike.
                    return affected > 0;
                }
            }
            catch (Exception)
            {
                // Any connection or SQL error is also reported as false, so callers see failure
                // and an unredeemable code the same way.
                return false;
            }
        }

        public Task UpdateAsync(DiscountCode entity)
        {
            throw new NotImplementedException();
        }
    }
}
