using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.Compliance
{
    public class SQLServerDataSet : DataSet
    {
        private SqlConnectionInfo connectionInfo;
        
        public SQLServerDataSet(ConnectionInfo connectionInfo)
        {
            // The cast throws InvalidCastException unless the argument is a SqlConnectionInfo.
            this.connectionInfo = (SqlConnectionInfo)connectionInfo;
        }
        
        public override async Task<List<ComplianceObject>> LoadData()
        {
            List<ComplianceObject> result = new List<ComplianceObject>();
            
            // The callback always returns true, so every row is buffered in memory.
            await ReadDataAsync((complianceObject) =>
            {
                result.Add(complianceObject);
                return true;
            });
            
            return result;
        }

        /// <summary>
        /// Streams results one row at a time, invoking <paramref name="shouldContinue"/> for each
        /// row read. If the callback returns false, reading stops and the method returns early.
        /// </summary>
        /// <param name="shouldContinue">Called for each row; return false to stop iteration.</param>
        /// <param name="cancellationToken">
        /// Allows the caller to cancel an active read from another thread or task. Throws
        /// <see cref="OperationCanceledException"/> if cancellation is requested.
        /// </param>
        public override async Task ReadDataAsync(Func<ComplianceObject, bool> shouldContinue, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(shouldContinue);
            using (SqlConnection conn = new SqlConnection())
            {
                conn.ConnectionString = this.connectionInfo.ConnectionString;
                await conn.OpenAsync(cancellationToken);

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = Query;

                    // KeyInfo adds base table names to the schema, which the fallback query name
                    // relies on.
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync(CommandBehavior.KeyInfo, cancellationToken))
                    {
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            // Without QueryName, the name comes from the first column's base
                            // table, and is null when that column is computed.
                            string queryName = QueryName ?? reader.GetSchemaTable().Rows[0]["BaseTableName"] as string;

                            // ToDictionary throws on duplicate column names, so the query must
                            // alias every column uniquely.
                            ComplianceObject complianceObject = new ComplianceObject(
                                Enumerable.Range(0, reader.FieldCount)
                                    .ToDictionary(reader.GetName, reader.GetValue),
                                ObjectNameExpression,
                                ColumnAliasMap) { QueryName = queryName };

                            // Stopping early disposes the reader and connection through the using
                            // blocks.
                            if (!shouldContinue(complianceObject))
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
