/*
 * Loads every policy from SQL Server together with its data sets and predicates. LoadAll opens one
 * connection and reuses one command. It first reads all rows of All_Policies into a list and
 * closes that reader. Then, for each policy, it runs a DataSets query and a Predicates query
 * filtered by policy_id. Data sets get their connection info from the Organization according to
 * their stored type, and each predicate is handed to its policy with its query name.
 */
using Microsoft.Data.SqlClient;
using Alnorel.CyraVan.Core.Util;
using System;
using System.Collections.Generic;
using System.Data;

namespace Alnorel.CyraVan.Core.Compliance {
    public class DatabasePolicyDataAdapter : PolicyDataAdapter {
        public SqlConnectionInfo ConnectionInfo { get; set; }

        /// <summary>
        /// Columns read with 'as string' become null when NULL in the database. The (Guid) and
        /// (bool) casts throw InvalidCastException on a NULL value.
        /// </summary>
        public override List<Policy> LoadAll(Organization org)
        {
            List<Policy> retval = new List<Policy>();

            using (var conn = this.GetConnection()) {

                using (var command = conn.CreateCommand()) {

                    string sqlCommandText = "SELECT * FROM All_Policies";
                    command.CommandText = sqlCommandText;

                    using (var dr = command.ExecuteReader()) {

                        while (dr.Read()) {

                            var policy = new Policy {
                                Id = (Guid)dr["policy_id"]
                                , Name = (string)dr["name"]
                                , Enabled = (bool)dr["enabled"]
                            };

                            retval.Add(policy);
                        }

                        // The policy reader must be closed before the command runs again, since a
                        // connection normally allows only one open reader at a time.
                        dr.Close();
                    }

                    foreach (var policy in retval) {

                        sqlCommandText = "SELECT * FROM DataSets WHERE policy_id = @policy_id";
                        // The same command serves every query, so its parameters are cleared
                        // before @policy_id is added again.
                        command.Parameters.Clear();
                        command.CommandText = sqlCommandText;
                        command.Parameters.Add(new SqlParameter { ParameterName = "@policy_id", DbType = DbType.Guid, Value = policy.Id });

                        using (var dr = command.ExecuteReader()) {

                            while (dr.Read()) {

                                // The stored type value is cast straight to DataSetType. A value
                                // that is neither InfluxDB nor SQLServer throws and aborts the
                                // whole load.
                                DataSetType type = (DataSetType)dr["type"];
                                DataSet ds = null;

                                switch (type) {

                                    case DataSetType.InfluxDB:
                                        ds = new InfluxDBDataSet(org.InfluxConnectionInfo);
                                        break;
                                    case DataSetType.SQLServer:
                                        ds = new SQLServerDataSet(org.SqlConnectionInfo);
                                        break;
                                    default:
                                        throw new NotImplementedException("DataSetType.Other not implemented");
                                }

                                ds.Id = (Guid)dr["dataset_id"];
                                ds.Query = dr["query"] as string;
                                ds.QueryName = dr["query_name"] as string;
                                ds.ObjectNameExpression = dr["object_name_expression"] as string;
                                ds.ColumnAliases = dr["column_aliases"] as string;

                                policy.DataSets.Add(ds);
                            }

                            dr.Close();
                        }

                        // Get Predicates
                        sqlCommandText = @"
                            SELECT p.* 
                            FROM Predicates AS p 
                            WHERE p.policy_id = @policy_id;
                        ";

                        command.CommandText = sqlCommandText;
                        command.Parameters.Clear();
                        command.Parameters.Add(new SqlParameter { ParameterName = "@policy_id", DbType = DbType.Guid, Value = policy.Id });

                        using (var dr = command.ExecuteReader()) {

                            while (dr.Read()) {

                                string className = dr["class_name"] as string;
                                Predicate p = null;

                                // A NULL or "DefaultPredicate" class name builds a
                                // DefaultPredicate from the generic columns: parameter1 is the
                                // evaluation, parameter2 expected, parameter3 actual, parameter4
                                // the property name and parameter5 the filter.
                                if (className == null || className == "DefaultPredicate") {

                                    // Default predicate
                                    string eval = dr["parameter1"] as string;
                                    string actual = dr["parameter3"] as string;
                                    string expect = dr["parameter2"] as string;
                                    string propertyName = dr["parameter4"] as string;
                                    string filter = dr["parameter5"] as string;

                                    p = new DefaultPredicate(eval, actual, expect, filter, propertyName);
                                }
                                else {
                                    // Other class names are resolved by name. The same five
                                    // parameters are copied in only when the result is a
                                    // DefaultPredicate, and are ignored otherwise.
                                    p = Predicate.GetByClassName(className);

                                    if (p is DefaultPredicate predicate) {
                                        predicate.EvaluationExpression = dr["parameter1"] as string;
                                        predicate.ActualExpression = dr["parameter3"] as string;
                                        predicate.ExpectedExpression = dr["parameter2"] as string;
                                        predicate.FilterExpression = dr["parameter5"] as string;
                                        predicate.PropertyName = dr["parameter4"] as string;
                                    }
                                }

                                // These shared fields are set whichever branch created the
                                // predicate. The Guid and bool casts require non-NULL columns.
                                p.Id = (Guid)dr["predicate_id"];
                                p.ClientId = (Guid)dr["client_predicate_id"];
                                p.Name = dr["name"] as string;
                                p.DisplayName = dr["display_name"] as string;
                                p.ServerTag = dr["instance_tag"] as string;
                                p.ServerGroup = dr["instance_group"] as string;
                                p.Server = dr["sql_instance"] as string;
                                p.Database = dr["database_name"] as string;
                                p.Object = dr["object_name"] as string;
                                p.Enabled = (bool)dr["enabled"];
                                string queryName = dr["query_name"] as string;
                                // A NULL query_name column reaches AddPredicate as null.
                                policy.AddPredicate(queryName, p);
                            }

                            dr.Close();
                        }
                    }
                }
            }
            return retval;
        }

        public override Policy LoadById(Guid id) {
            throw new NotImplementedException();
        }
        public override Policy LoadByName(string name) {
            throw new NotImplementedException();
        }

        public override void Write(Policy p) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns an already opened connection, which the caller owns and must dispose.
        /// </summary>
        private SqlConnection GetConnection() {

            var connection = new SqlConnection(this.ConnectionInfo.ConnectionString);
            connection.Open();

            return connection;
        }
    }
}
