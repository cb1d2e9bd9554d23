/*
 * Persists an evaluation summary and its per-policy results to SQL Server. Save first inserts the
 * summary row. For each policy result it then tries one bulk copy of all rows into
 * PolicyEvaluationResults, and falls back to one parameterized INSERT per row when the bulk copy
 * throws. Both paths take every column value from GetValueForColumn, so the bulk table's columns,
 * the INSERT parameters and the switch cases must stay matched by name. Each write opens and
 * closes its own connection from ConnectionInfo, and failures are collected as exceptions rather
 * than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Alnorel.CyraVan.Core.Util;
using Microsoft.Data.SqlClient;


namespace Alnorel.CyraVan.Core.Compliance
{
    public class DatabaseEvaluationResultDataAdapter : EvaluationResultDataAdapter
    {
        /// <summary>
        /// Records the bulk copy failure and each per-row error on the fallback path.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public SqlConnectionInfo ConnectionInfo { get; set; }

        /// <summary>
        /// The summary passed here supplies the summary id and the evaluation date written onto
        /// every result row.
        /// </summary>
        public DatabaseEvaluationResultDataAdapter(EvaluationSummary summary, SqlConnectionInfo info)
        : base(summary) {
            this.ConnectionInfo = info;
        }

        public override EvaluationSummary LoadById(Guid id)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Database errors come back in persistenceErrors, a new list on each call, which stays
        /// empty when everything was written.
        /// </summary>
        public override void Save(out List<Exception> persistenceErrors) {

            persistenceErrors = new List<Exception>();

            try {
                this.CreateSummary(this.Summary);
            }
            catch (Exception ex) {
                // Results are not attempted without the summary row, so a failed insert here
                // returns exactly one error and writes no results.
                persistenceErrors.Add(ex);
                return;
            }

            // Each policy's results go as a separate batch, so a failure in one policy does not
            // stop the others.
            foreach (var policyResult in this.Summary.EvaluationResults) {
                persistenceErrors.AddRange(this.Write(policyResult.Policy, policyResult.Results));
            }
        }

        /// <summary>
        /// Inserts the parent row whose id every result row carries in
        /// policy_evaluation_summary_id.
        /// </summary>
        void CreateSummary(EvaluationSummary summary) {

            using (var conn = new SqlConnection()) {
                conn.ConnectionString = this.ConnectionInfo.ConnectionString;
                conn.Open();

                using (var command = conn.CreateCommand()) {
                    command.CommandText = @"
                        INSERT INTO PolicyEvaluationSummary (
                             policy_evaluation_summary_id
                            ,evaluation_date_utc
                        ) 
                        VALUES (
                             @policy_evaluation_summary_id
                            ,@evaluation_date_utc
                        )
                    ";
                    command.Parameters.Add(new SqlParameter {
                        ParameterName = "@policy_evaluation_summary_id",
                        DbType = DbType.Guid,
                        Value = summary.Id
                    });
                    // DateTime2 keeps the full precision of a .NET DateTime, which the older SQL
                    // datetime type would round.
                    command.Parameters.Add(new SqlParameter {
                        ParameterName = "@evaluation_date_utc",
                        DbType = DbType.DateTime2,
                        Value = summary.EvaluationDate
                    });

                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Inserts one result row over its own connection. Any exception, including the
        /// NullReferenceException from a null result, is caught and returned as a one-item list.
        /// Success returns an empty list.
        /// </summary>
        List<Exception> Write(Policy policy, EvaluationResult result) {
            try {
                using (var conn = new SqlConnection()) {
                    conn.ConnectionString = this.ConnectionInfo.ConnectionString;
                    conn.Open();

                    using (var command = conn.CreateCommand()) {
                        var sqlCommandText = @"
                            INSERT INTO PolicyEvaluationResults (
                                 evaluationresult_id
                                ,policy_evaluation_summary_id
                                ,evaluation_date_utc
                                ,instance_tag
                                ,instance_group
                                ,sql_instance
                                ,database_name
                                ,object_name
                                ,query_name
                                ,compliance_object
                                ,policy_id
                                ,predicate_id
                                ,client_predicate_id
                                ,outcome
                                ,expected
                                ,actual
                                ,message
                                ,property_name
                            )
                            VALUES (
                                 @evaluationresult_id
                                ,@policy_evaluation_summary_id
                                ,@evaluation_date_utc
                                ,@instance_tag
                                ,@instance_group
                                ,@sql_instance
                                ,@database_name
                                ,@object_name
                                ,@query_name
                                ,@compliance_object
                                ,@policy_id
                                ,@predicate_id
                                ,@client_predicate_id
                                ,@outcome
                                ,@expected
                                ,@actual
                                ,@message
                                ,@property_name
                            )
                        ";

                        string serverTags = null;
                        if (result.Source?.ServerTags != null) {
                            serverTags = string.Join<string>(',', result.Source.ServerTags);
                        }

                        if (string.IsNullOrEmpty(serverTags)) {
                            serverTags = null;
                        }

                        command.CommandText = sqlCommandText;
                        // Every parameter takes its value from GetValueForColumn under the same
                        // column name the bulk path uses, so both paths write the same data apart
                        // from the generated row id.
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@evaluationresult_id", DbType = DbType.Guid, Value = this.GetValueForColumn(result, "evaluationresult_id")
                        });
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@policy_evaluation_summary_id", DbType = DbType.Guid, Value = this.GetValueForColumn(result, "policy_evaluation_summary_id")
                        });
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@evaluation_date_utc", DbType = DbType.DateTime2, Value = this.GetValueForColumn(result, "evaluation_date_utc")
                        });
                        // Size 128 bounds the name columns. The Size -1 values below select the
                        // unbounded nvarchar(max) form for the long text values.
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@instance_tag", DbType = DbType.String, Size = 128, Value = this.GetValueForColumn(result, "instance_tag")
                        });
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@instance_group", DbType = DbType.String, Size = 128, Value = this.GetValueForColumn(result, "instance_group")
                        });
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@sql_instance", DbType = DbType.String, Size = 128, Value = this.GetValueForColumn(result, "sql_instance")
                        });
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@database_name", DbType = DbType.String, Size = 128, Value = this.GetValueForColumn(result, "database_name")
                        });
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@object_name", DbType = DbType.String, Size = 128, Value = this.GetValueForColumn(result, "object_name")
                        });
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@query_name", DbType = DbType.String, Size = 128, Value = this.GetValueForColumn(result, "query_name")
                        });
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@compliance_object", DbType = DbType.String, Size = - 1, Value = this.GetValueForColumn(result, "compliance_object")
                        });
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@policy_id", DbType = DbType.Guid, Value = this.GetValueForColumn(result, "policy_id")
                        });
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@predicate_id", DbType = DbType.Guid, Value = this.GetValueForColumn(result, "predicate_id")
                        });
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@client_predicate_id", DbType = DbType.Guid, Value = this.GetValueForColumn(result, "client_predicate_id")
                        });
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@outcome", DbType = DbType.Int16, Value = this.GetValueForColumn(result, "outcome")
                        });
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@expected", DbType = DbType.String, Size = - 1, Value = this.GetValueForColumn(result, "expected")
                        });
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@actual", DbType = DbType.String, Size = - 1, Value = this.GetValueForColumn(result, "actual")
                        });
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@message", DbType = DbType.String, Size = - 1, Value = this.GetValueForColumn(result, "message")
                        });
                        command.Parameters.Add(new SqlParameter {
                            ParameterName = "@property_name", DbType = DbType.String, Size = - 1, Value = this.GetValueForColumn(result, "property_name")
                        });

                        command.ExecuteNonQuery();
                    }
                }

                return new List<Exception>();
            }
            catch (Exception ex) {
                return new List<Exception> { ex };
            }
        }

        /// <summary>
        /// Maps a destination column name to one result's value. A missing optional value becomes
        /// DBNull.Value because a SqlParameter whose Value is null counts as not supplied rather
        /// than as SQL NULL.
        /// </summary>
        object GetValueForColumn(EvaluationResult p, string name) {

            // Tags are joined with commas, so ["prod", "east"] gives "prod,east". An empty tag
            // list gives "", which is then stored as NULL.
            string serverTags = null;
            if (p.Source?.ServerTags != null) {
                serverTags = string.Join<string>(',', p.Source.ServerTags);
            }

            if (string.IsNullOrEmpty(serverTags)) {
                serverTags = null;
            }

            switch (name) {
                // A new Guid is made on every call, so each row gets a distinct id. This includes
                // rows rewritten one at a time after a failed bulk copy.
                case "evaluationresult_id":
                    return Guid.NewGuid();
                // These two values come from the adapter's summary, not from the result, so every
                // row of one Save shares them.
                case "policy_evaluation_summary_id":
                    return this.Summary.Id;
                case "evaluation_date_utc":
                    return this.Summary.EvaluationDate;
                case "instance_tag":
                    return serverTags ?? (object)DBNull.Value;
                case "instance_group":
                    return p.Source?.ServerGroup ?? (object)DBNull.Value;
                case "sql_instance":
                    return p.Source?.Server ?? (object)DBNull.Value;
                case "database_name":
                    return p.Source?.Database ?? (object)DBNull.Value;
                case "object_name":
                    return p.Source?.Object ?? (object)DBNull.Value;
                case "query_name":
                    return p.Source?.QueryName ?? (object)DBNull.Value;
                // The whole result is also stored as serialized text next to the broken-out
                // columns.
                case "compliance_object":
                    return p.Serialize();
                // Null propagation turns a missing predicate or policy into a NULL column instead
                // of an exception.
                case "policy_id":
                    return p.Predicate?.Policy?.Id ?? (object)DBNull.Value;
                case "predicate_id":
                    return p.Predicate?.Id ?? (object)DBNull.Value;
                case "client_predicate_id":
                    return p.Predicate?.ClientId ?? (object)DBNull.Value;
                case "outcome":
                    return p.Outcome;
                case "expected":
                    return p.Expected ?? (object)DBNull.Value;
                case "actual":
                    return p.Actual ?? (object)DBNull.Value;
                case "message":
                    return p.Message ?? (object)DBNull.Value;
                case "property_name":
                    return p.PropertyName ?? (object)DBNull.Value;
                // A column added to the bulk table or the INSERT without a matching case here
                // throws. That fails the whole bulk copy or that row's insert.
                default:
                    throw new NotImplementedException("'" + name + "' is not an implemented value.");
            }
        }

        /// <summary>
        /// Tries one bulk copy of all rows. If it throws, each row is retried on its own, so rows
        /// that can be written still land and each bad row yields its own exception.
        /// </summary>
        List<Exception> Write(Policy policy, IEnumerable<EvaluationResult> results)
        {
            var errors = new List<Exception>();

            try {
                this.BulkWrite(results);
            }
            catch (Exception ex) {
                // The bulk failure is only logged, not returned, so the caller sees just the
                // per-row failures.
                logger.Warn(ex, "Bulk write of evaluation results failed. Processing one row at a time.");
                // results is enumerated a second time here, so the sequence must be re-enumerable.
                foreach (var p in results) {
                    try {
                        errors.AddRange(this.Write(policy, p));
                    }
                    catch (Exception ex2) {
                        errors.Add(ex2);
                        logger.Error(ex2, "Error writing evaluation result row.");
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// Builds an in-memory table of every non-null result, then copies it to
        /// PolicyEvaluationResults over one connection in a single WriteToServer call.
        /// </summary>
        void BulkWrite(IEnumerable<EvaluationResult> results) {

            using (var table = new DataTable()) {

                // Column names serve both as GetValueForColumn keys and as destination column
                // names. Each column's CLR type must accept the value that method returns.
                table.Columns.Add(new DataColumn("evaluationresult_id", typeof(Guid)));
                table.Columns.Add(new DataColumn("policy_evaluation_summary_id", typeof(Guid)));
                table.Columns.Add(new DataColumn("evaluation_date_utc", typeof(DateTime)));
                
                table.Columns.Add(new DataColumn("instance_tag", typeof(string)));
                table.Columns.Add(new DataColumn("instance_group", typeof(string)));
                table.Columns.Add(new DataColumn("sql_instance", typeof(string)));
                table.Columns.Add(new DataColumn("database_name", typeof(string)));
                table.Columns.Add(new DataColumn("object_name", typeof(string)));
                table.Columns.Add(new DataColumn("query_name", typeof(string)));
                table.Columns.Add(new DataColumn("compliance_object", typeof(string)));
                table.Columns.Add(new DataColumn("policy_id", typeof(Guid)));
                table.Columns.Add(new DataColumn("predicate_id", typeof(Guid)));
                table.Columns.Add(new DataColumn("client_predicate_id", typeof(Guid)));

                table.Columns.Add(new DataColumn("outcome", typeof(short)));
                table.Columns.Add(new DataColumn("expected", typeof(string)));
                table.Columns.Add(new DataColumn("actual", typeof(string)));
                table.Columns.Add(new DataColumn("message", typeof(string)));
                table.Columns.Add(new DataColumn("property_name", typeof(string)));

                // Null results are skipped here, whereas the row-by-row fallback reports each one
                // as an error.
                foreach (var p in results) {
                    if (p != null) {
                        // Rows.Add() appends an empty row first. Its cells are then filled by
                        // column name from GetValueForColumn.
                        var r = table.Rows.Add();

                        foreach (DataColumn c in table.Columns) {

                            r[c.ColumnName] = this.GetValueForColumn(p, c.ColumnName);
                        }
                    }
                }

                using (var conn = new SqlConnection()) {
                    conn.ConnectionString = this.ConnectionInfo.ConnectionString;
                    conn.Open();

                    using (var bulkCopy = new SqlBulkCopy(conn)) {
                        bulkCopy.DestinationTableName = "PolicyEvaluationResults";

                        // Mapping each column by name lets the DataTable's column order differ
                        // from the destination table's. Without mappings, SqlBulkCopy matches
                        // columns by position.
                        foreach (DataColumn col in table.Columns) {
                            bulkCopy.ColumnMappings.Add(new SqlBulkCopyColumnMapping(col.ColumnName, col.ColumnName));
                        }

                        bulkCopy.WriteToServer(table);
                    }
                }
            }
        }
    }
}
