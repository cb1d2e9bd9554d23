/*
 * Reads and changes policy data in SQL Server through Dapper, opening a new connection for each
 * call from the connection string taken at construction. Policy reads merge All_Policies rows so a
 * CUSTOM row wins over the STANDARD row with the same id. Predicate reads return one policy's
 * predicates. PolicyChange keeps an override row in Policies only while the wanted enabled flag
 * differs from the standard one.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Alnorel.CyraVan.Core.App.Models;
using Alnorel.CyraVan.Core.Compliance;
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Data
{
    internal class PolicyRepository : IPolicyRepository
    {
        private readonly string _connectionString;

        public PolicyRepository(SqlConnectionInfo connectionInfo)
        {
            _connectionString = connectionInfo.ConnectionString;
        }

        /// <summary>
        /// ROW_NUMBER ranks CUSTOM rows as 1 and other sources as 2 within each policy_id, and only
        /// RN = 1 is kept. For example, a policy with both STANDARD and CUSTOM rows comes back
        /// once, from the CUSTOM row, with Custom = 1.
        /// </summary>
        public async Task<List<Policy>> GetPoliciesAsync()
        {
            const string query = """
SELECT *
FROM (
	SELECT 
        CASE WHEN source = 'CUSTOM' THEN 1 ELSE 0 END AS Custom,
        policy_id AS Id,
		name AS Name, 
		display_name AS DisplayName,
		description AS Description,
		enabled AS Enabled,
		RN = ROW_NUMBER() OVER(
				PARTITION BY policy_id 
				ORDER BY CASE WHEN source = 'CUSTOM' THEN 1 ELSE 2 END
			)
	FROM All_Policies
) AS src
WHERE RN = 1
""";

            await using var connection = new SqlConnection(_connectionString);
            return (await connection.QueryAsync<Policy>(query)).ToList();
        }

        /// <summary>
        /// Notify becomes 1 when the stored value is null. DisplayName falls back to the matching
        /// STANDARD predicate's display name through the left self-join.
        /// </summary>
        public async Task<IEnumerable<PredicateIssueModel>> GetPredicatesWithPoliciesAsync(Guid Id)
        {
            const string query = """
        SELECT
              ISNULL(p.notify,1)        as Notify
             ,p.instance_tag            as ServerTag
             ,p.instance_group          as ServerGroup
             ,p.sql_instance            as Server
             ,p.database_name           as [Database]
             ,p.object_name             as Object,
              p.predicate_id            as PredicateId,
              p.client_predicate_id     as ClientPredicateId,
              p.name                    as PredicateName,
              ISNULL(p.display_name, s.display_name) as DisplayName,
              p.parameter3              as IssueTitle,
              p.source                  as Source,
              p.enabled                 as Enabled,
              p.class_name              as ClassName,
              p.severity                as Severity
        FROM All_Predicates AS p
        LEFT JOIN All_Predicates AS s ON s.predicate_id = p.predicate_id AND s.source = 'STANDARD'
        WHERE p.policy_id = @Id 
        """;

            await using var connection = new SqlConnection(_connectionString);
            return await connection.QueryAsync<PredicateIssueModel>(query, new { Id });
        }

        public async Task PolicyChange(Guid Id, bool enabled)
        {
            const string query = """

        DECLARE @desired_state bit = @enabled;
        DECLARE @standard_state bit;
        
          
        SELECT @standard_state = enabled
        FROM All_Policies 
        WHERE policy_id = @Id
            AND source = 'STANDARD'

        IF @desired_state <> @standard_state
        BEGIN

            UPDATE Policies 
            SET enabled = @desired_state
            WHERE policy_id = @Id;

            IF @@ROWCOUNT = 0
            BEGIN
                INSERT INTO Policies (policy_id, name, display_name, description, enabled)
                SELECT policy_id, name, display_name, description, @desired_state
                FROM All_Policies
                WHERE policy_id = @Id
                    AND source = 'STANDARD';
            END
        END
        ELSE
        BEGIN
            DELETE 
            FROM Policies 
            WHERE policy_id = @Id;
        END
        
""";

            await using var connection = new SqlConnection(_connectionString);
            // The anonymous object's property names bind to @Id and @enabled in the batch.
            await connection.ExecuteAsync(query, new { Id, enabled });
        }
    }
}
