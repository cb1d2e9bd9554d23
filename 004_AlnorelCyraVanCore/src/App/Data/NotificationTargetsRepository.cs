/*
 * Keeps the NotificationTargets table of one database in step with a list held by the caller.
 * GetAllAsync maps every row to a NotificationTarget. UpdateOrInsertAsync replaces the table
 * wholesale: it deletes all rows and inserts the given targets inside one transaction, rolling
 * back on any error, so the table ends up holding either the old set or the new one.
 */
using Dapper;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Util;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Alnorel.CyraVan.Core.App.Data
{
    internal class NotificationTargetsRepository : INotificationTargetsRepository
    {
        private readonly string _connectionString;

        public NotificationTargetsRepository(SqlConnectionInfo connectionInfo)
        {
            _connectionString = connectionInfo.ConnectionString;
        }

        public async Task<IEnumerable<NotificationTarget>> GetAllAsync()
        {
            using var connection = new SqlConnection(_connectionString);
            var query = @"
SELECT [notification_target_id]     as Id
      ,[notification_target_type]   as TargetType
      ,[description]                as Description
      ,[enabled]                    as Enabled
      ,[parameters]                 as Parameters
  FROM [dbo].[NotificationTargets]";
            return await connection.QueryAsync<NotificationTarget>(query);
        }

        /// <summary>
        /// Nothing is merged despite the name. An empty sequence leaves the table empty after
        /// commit.
        /// </summary>
        public async Task UpdateOrInsertAsync(IEnumerable<NotificationTarget> targets)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                // Begin a transaction
                using var transaction = connection.BeginTransaction();

                try
                {
                    // Delete all existing records in the destination table
                    string deleteSql = "DELETE FROM [dbo].[NotificationTargets]";
                    // The delete is enlisted in the transaction so that a later failed insert can
                    // undo it.
                    await connection.ExecuteAsync(deleteSql, transaction: transaction);

                    // Insert the new records
                    foreach (NotificationTarget t in targets)
                    {
                        var sql = @"
INSERT INTO [dbo].[NotificationTargets]
           ([notification_target_id]
           ,[notification_target_type]
           ,[description]
           ,[enabled]
           ,[parameters])
     VALUES
           (@Id
           ,@TargetType
           ,@Description
           ,@Enabled
           ,@Parameters)";
                        // TargetType is sent as a short. The other properties bind by name to the
                        // matching parameters in the SQL.
                        await connection.ExecuteAsync(sql, 
                            new
                            {
                                t.Id,
                                TargetType = (short)t.TargetType,
                                t.Description,
                                t.Enabled,
                                t.Parameters
                            },
                            transaction: transaction);
                    }

                    // Commit the transaction
                    await transaction.CommitAsync();
                }
                catch (Exception)
                {
                    // Rolling back also restores the deleted rows. The rethrow hands the original
                    // exception to the caller.
                    await transaction.RollbackAsync();
                    throw;
                }
            }
        }
    }
}
