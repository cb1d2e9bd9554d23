/*
 * A predicate whose Evaluate passes straight to DefaultPredicate, with an added GetLatestBuild.
 * That method queries the SqlServerVersionCheck table through the connection of the policy's
 * organization engine, so Policy, its Organization and its Engine must all be set before calling
 * it.
 */
using Microsoft.Data.SqlClient;
using Alnorel.ManagerAPI.DTO;
using System.ComponentModel.DataAnnotations;
using System.Data;

namespace Alnorel.CyraVan.Core.Compliance
{
    public class VersionCheckPredicate : DefaultPredicate
    {
        public VersionCheckPredicate() : base() { }

        // Returns the newest known build number for the major/minor version of the given version string.
        public string GetLatestBuild(string versionString)
        {
            using (SqlConnection conn = new SqlConnection())
            {
                conn.ConnectionString = this.Policy.Organization.Engine.StandardConnectionInfo.ConnectionString;
                conn.Open();

                // The CTE splits the version string on dots, numbers the parts and pivots them
                // into major, minor, build and revision. For example, "15.0.4153.1" gives major 15
                // and minor 0, which matches the row flagged newest for 15.0.
                string sql = @"
                    with parsed_build AS (
                        SELECT version, [1] as major, [2] as minor, [3] as build, [4] as revision
                        FROM (
                            SELECT *, i = ROW_NUMBER() OVER(ORDER BY (SELECT NULL))
                            FROM (
                                VALUES (@build_number)
                            ) AS v(version)
                            CROSS APPLY string_split(version,'.')
                        )AS d
                        PIVOT(min(value) FOR [i] IN ([1],[2],[3],[4])) AS p
                    )
                    SELECT build_number
                    FROM SqlServerVersionCheck AS vc
                    WHERE EXISTS (
                        SELECT *
                        FROM parsed_build AS pb
                        WHERE vc.major = pb.major
                            AND vc.minor = pb.minor
                    )
                    AND vc.newest_by_major_minor = 1;";

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    // The version is passed as a parameter declared varchar(50) instead of being
                    // joined into the SQL text.
                    cmd.Parameters.Add(new SqlParameter()
                    {
                        ParameterName = "@build_number",
                        SqlDbType = SqlDbType.VarChar,
                        Size = 50,
                        Value = versionString
                    });

                    // ExecuteScalar takes the first column of the first row and returns null when
                    // no row matches, so the method then returns null.
                    return (string)cmd.ExecuteScalar();
                }
            }
        }

        public override EvaluationResult Evaluate(ComplianceObject obj)
        {
            return base.Evaluate(obj);
        }
    }
}
