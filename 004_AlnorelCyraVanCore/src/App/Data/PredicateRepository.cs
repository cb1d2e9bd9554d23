/*
 * Reads and writes predicate rows in SQL Server through Dapper, opening a new connection for each
 * call from the stored connection string. Reads query All_Predicates by either client id or
 * predicate id, and ParseJsonProperties turns the two JSON text columns into lists. Writes target
 * the Predicates table. UpdatePredicate serializes the lists back to JSON and runs one batch that
 * copies a STANDARD row into a custom row before editing it, then deletes that custom row again if
 * it ends up equal to its standard row. PredicateChange and PredicateNotify read a predicate,
 * change one flag and send the whole object back through UpdatePredicate.
 */
namespace Alnorel.CyraVan.Core.App.Data
{
    using Dapper;
    using Microsoft.Data.SqlClient;
    using Alnorel.CyraVan.Core.App.Entities;
    using Alnorel.CyraVan.Core.Util;
    using System.Linq;
    using System.Threading.Tasks;
    using System;
    using System.Text.Json;

    /// <summary>
    /// Two ids are in play. Id maps to client_predicate_id and picks out one row. PredicateId maps
    /// to predicate_id, which a STANDARD row shares with every custom copy UpdatePredicate makes
    /// from it.
    /// </summary>
    internal class PredicateRepository : IPredicateRepository
    {
        private readonly string _connectionString;
        public PredicateRepository(SqlConnectionInfo connectionInfo)
        {
            // Only the connection string is kept. Each call opens and disposes its own
            // SqlConnection, so an instance holds no open connection between calls.
            _connectionString = connectionInfo.ConnectionString;
        }

        /// <summary>
        /// Returns the first matching row, or null when no row has this client id.
        /// </summary>
        public async Task<BasicPredicate> GetPredicate(Guid itemId)
        {
            using var connection = new SqlConnection(_connectionString);
            // Multi-mapping splits each row at DisplayProperties and at Tags, so the two JSON text
            // columns arrive as separate strings and get parsed into lists. The split columns must
            // stay last and in this order in the SELECT; every column before DisplayProperties is
            // mapped onto the predicate.
            return (await connection.QueryAsync<BasicPredicate, string, string, BasicPredicate>(@"SELECT
     [predicate_id]               as PredicateId
    ,[client_predicate_id]        as Id
    ,[class_name]                 as ClassName
    ,[name]                       as Name
    ,[display_name]               as DisplayName
    ,[instance_tag]               as ServerTag
    ,[instance_group]             as ServerGroup
    ,[sql_instance]               as Server
    ,[database_name]              as [Database]
    ,[object_name]                as Object
    ,[query_name]                 as Query
    ,[parameter1]                 as Parameter1
    ,[parameter2]                 as Parameter2
    ,[parameter3]                 as Parameter3
    ,[parameter4]                 as Parameter4
    ,[parameter5]                 as Parameter5
    ,[parameter6]                 as Parameter6
    ,[parameter7]                 as Parameter7
    ,[parameter8]                 as Parameter8
    ,[parameter9]                 as Parameter9
    ,[notify]                     as Notify
    ,[enabled]                    as Enabled
    ,[notification_delay]         as NotificationDelay
    ,[severity]                   as Severity
    ,[issue_description_template] as IssueDescriptionTemplate
    ,[display_properties]         as DisplayProperties
    ,[tags]                       as Tags
FROM [dbo].[All_Predicates] 
WHERE client_predicate_id = @itemId "
, (s, props, tags) =>
{
    // The lists are filled inside the mapping callback, so each predicate this query returns
    // already has DisplayProperties and Tags set.
    return ParseJsonProperties(s, props, tags);
},
new { itemId },
splitOn: "DisplayProperties,Tags"
)).FirstOrDefault();
        }

        public async Task<BasicPredicate> GetPredicateByPredicateId(Guid? predicateId)
        {
            // A null id returns null without touching the database.
            if (predicateId is null)
                return null;

            using var connection = new SqlConnection(_connectionString);
            return (await connection.QueryAsync<BasicPredicate, string, string, BasicPredicate>(@"SELECT
     [predicate_id]               as PredicateId
    ,[client_predicate_id]        as Id
    ,[class_name]                 as ClassName
    ,[name]                       as Name
    ,[instance_tag]               as ServerTag
    ,[instance_group]             as ServerGroup
    ,[sql_instance]               as Server
    ,[database_name]              as [Database]
    ,[object_name]                as Object
    ,[query_name]                 as Query
    ,[parameter1]                 as Parameter1
    ,[parameter2]                 as Parameter2
    ,[parameter3]                 as Parameter3
    ,[parameter4]                 as Parameter4
    ,[parameter5]                 as Parameter5
    ,[parameter6]                 as Parameter6
    ,[parameter7]                 as Parameter7
    ,[parameter8]                 as Parameter8
    ,[parameter9]                 as Parameter9
    ,[notify]                     as Notify
    ,[enabled]                    as Enabled
    ,[notification_delay]         as NotificationDelay
    ,[severity]                   as Severity
    ,[issue_description_template] as IssueDescriptionTemplate
    ,[display_properties]         as DisplayProperties
    ,[tags]                       as Tags
FROM [dbo].[All_Predicates] 
WHERE predicate_id = @predicateId "
, (s, props, tags) =>
{
    return ParseJsonProperties(s, props, tags);
},
new { predicateId },
splitOn: "DisplayProperties,Tags"
)).FirstOrDefault();
        }

        /// <summary>
        /// A null or empty column text becomes an empty list. Any other text must be a JSON array
        /// of strings: for example ["cpu","disk"] becomes a two-item list, and malformed JSON makes
        /// JsonSerializer throw out of the query. The same instance that was passed in is changed
        /// and returned.
        /// </summary>
        private BasicPredicate ParseJsonProperties(BasicPredicate s, string displayProperties, string tags)
        {
            s.DisplayProperties = string.IsNullOrEmpty(displayProperties) ?
                                new System.Collections.Generic.List<string>() :
                                System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(displayProperties);

            s.Tags = string.IsNullOrEmpty(tags) ?
                               new System.Collections.Generic.List<string>() :
                               System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(tags);
            return s;
        }

        /// <summary>
        /// If no predicate has this Id, GetPredicate returns null, and setting Enabled on it throws
        /// a NullReferenceException before any update runs.
        /// </summary>
        public async Task PredicateChange(Guid Id, bool enabled)
        {
            // Get current values for other inputs
            var item = await GetPredicate(Id);

            // Set inputs
            item.Enabled = enabled;

            // Call update
            await UpdatePredicate(item);
        }

        /// <summary>
        /// This follows the same read, set and update steps as PredicateChange but changes only
        /// Notify. An unknown Id likewise throws when Notify is set on null.
        /// </summary>
        public async Task PredicateNotify(Guid Id, bool notify)
        {
            // Get current values for other inputs
            var item = await GetPredicate(Id);

            // Set inputs
            item.Notify = notify;

            // Call update
            await UpdatePredicate(item);
        }

        public async Task UpdatePredicate(BasicPredicate predicateInfo)
        {
            // Null or empty lists are saved as NULL rather than as an empty JSON array, and
            // ParseJsonProperties reads NULL back as an empty list. A list such as ["a","b"] is
            // stored as the text ["a","b"].
            var serializedProperties = predicateInfo.DisplayProperties != null && predicateInfo.DisplayProperties.Any()
                                 ? JsonSerializer.Serialize(predicateInfo.DisplayProperties)
                                 : null;

            var serializedTags = predicateInfo.Tags != null && predicateInfo.Tags.Any()
                               ? JsonSerializer.Serialize(predicateInfo.Tags)
                               : null;


            // Property names become SQL parameter names, so @Server, @Database and the rest in the
            // batch bind to these members. The two serialized lists are named
            // DisplayPropertiesJson and TagsJson to match the batch.
            var parms = new
            {
                predicateInfo.Id,
                predicateInfo.PredicateId,
                predicateInfo.ClassName,
                predicateInfo.Enabled,
                predicateInfo.Name,
                predicateInfo.DisplayName,
                predicateInfo.ServerTag,
                predicateInfo.ServerGroup,
                predicateInfo.Server,
                predicateInfo.Database,
                predicateInfo.Object,
                predicateInfo.Query,
                predicateInfo.Parameter1,
                predicateInfo.Parameter2,
                predicateInfo.Parameter3,
                predicateInfo.Parameter4,
                predicateInfo.Parameter5,
                predicateInfo.Parameter6,
                predicateInfo.Parameter7,
                predicateInfo.Parameter8,
                predicateInfo.Parameter9,
                predicateInfo.Notify,
                DisplayPropertiesJson = serializedProperties,
                TagsJson = serializedTags,
                predicateInfo.Severity,
                predicateInfo.IssueDescriptionTemplate,
            };

            // await using disposes the connection asynchronously once the batch has finished.
            await using var connection = new SqlConnection(_connectionString);
            // Scope is compared with ISNULL(...,'') on both sides, so NULL and an empty string
            // count as the same value: a predicate whose Server is null matches a row whose
            // sql_instance is ''. The UPDATE stores empty scope strings as NULL through NULLIF.
            // Before the update, other Predicates rows with the same predicate_id and scope but a
            // different client id are deleted. Afterwards, UNION removes duplicate rows, so the
            // count is 1 when the edited row matches its STANDARD row in every listed column (a
            // NULL notify is read as 1). At 1, the custom row is deleted.
            await connection.ExecuteAsync(@"DECLARE @source varchar(10);
DECLARE @new_predicate_id uniqueidentifier = NEWID();
DECLARE @rc int = 1;

SELECT @source = source
FROM [dbo].[all_Predicates]
WHERE client_predicate_id = @Id;

IF @source = 'STANDARD'
BEGIN
    INSERT INTO Predicates 
          ([predicate_id], [client_predicate_id], [policy_id], [class_name], [name], [display_name], [enabled], [instance_tag], [instance_group], [sql_instance], [database_name], [object_name], [query_name], [parameter1], [parameter2], [parameter3], [parameter4], [parameter5], [parameter6], [parameter7], [parameter8], [parameter9], [notify], [display_properties], [notification_delay], [tags], [severity], [issue_description_template])
    SELECT [predicate_id],  @new_predicate_id,    [policy_id], [class_name], [name], [display_name], [enabled], [instance_tag], [instance_group], [sql_instance], [database_name], [object_name], [query_name], [parameter1], [parameter2], [parameter3], [parameter4], [parameter5], [parameter6], [parameter7], [parameter8], [parameter9], [notify], [display_properties], [notification_delay], [tags], [severity], [issue_description_template]
    FROM all_predicates AS AP
    WHERE client_predicate_id = @Id
        AND AP.source = 'STANDARD'
        AND NOT EXISTS (
            SELECT *
            FROM Predicates AS P2
            WHERE P2.predicate_id = AP.predicate_id
                AND P2.name = AP.name
                AND ISNULL(@Server,'')      = ISNULL(P2.sql_instance,'')
                AND ISNULL(@Database,'')    = ISNULL(P2.database_name,'')
                AND ISNULL(@Object,'')      = ISNULL(P2.object_name,'')
                AND ISNULL(@ServerTag,'')   = ISNULL(P2.instance_tag,'')
                AND ISNULL(@ServerGroup,'') = ISNULL(P2.instance_group,'')
        );
    SET @rc = @@ROWCOUNT;

    SET @Id = @new_predicate_id;
    
END

-- does not enter the IF block if the insert produced no rows:
-- enters only when editing a CUSTOM row or when copying a row from STANDARD successfully
IF @rc > 0
BEGIN

    -- delete any matching row with same server/db/object/tab/group 
    -- but different id
    DELETE AP
    FROM [dbo].[Predicates] AS AP
    WHERE   ISNULL(@Server,'')      = ISNULL(AP.sql_instance,'')
        AND ISNULL(@Database,'')    = ISNULL(AP.database_name,'')
        AND ISNULL(@Object,'')      = ISNULL(AP.object_name,'')
        AND ISNULL(@ServerTag,'')   = ISNULL(AP.instance_tag,'')
        AND ISNULL(@ServerGroup,'') = ISNULL(AP.instance_group,'')
        AND predicate_id = @PredicateId
        AND client_predicate_id <> @Id;

    UPDATE [dbo].[Predicates]
    SET   class_name                 = @ClassName
         ,enabled                    = @Enabled 
         ,name                       = @Name
         ,display_name               = @DisplayName
         ,instance_tag               = NULLIF(@ServerTag,'')
         ,instance_group             = NULLIF(@ServerGroup,'')
         ,sql_instance               = NULLIF(@Server,'')
         ,database_name              = NULLIF(@Database,'')
         ,object_name                = NULLIF(@Object,'')
         ,query_name                 = @Query
         ,parameter1                 = @Parameter1
         ,parameter2                 = @Parameter2
         ,parameter3                 = @Parameter3
         ,parameter4                 = @Parameter4
         ,parameter5                 = @Parameter5
         ,parameter6                 = @Parameter6
         ,parameter7                 = @Parameter7
         ,parameter8                 = @Parameter8
         ,parameter9                 = @Parameter9
         ,notify                     = @Notify 
         ,display_properties         = @DisplayPropertiesJson
         ,tags                       = @TagsJson
         ,severity                   = @Severity
         ,issue_description_template = @IssueDescriptionTemplate
    WHERE client_predicate_id = @Id;

    -- identical to existing standard row?
    -- it has to go
    IF 1 = (
        SELECT COUNT(*) 
        FROM (

            SELECT [name], [display_name], [enabled], [instance_tag], [instance_group], [sql_instance], [database_name], [object_name], [query_name], [parameter1], [parameter2], [parameter3], [parameter4], [parameter5], [parameter6], [parameter7], [parameter8], [parameter9], ISNULL([notify],1) AS [notify], [display_properties], [notification_delay], [tags], [severity], [issue_description_template]
            FROM Predicates AS p
            WHERE p.client_predicate_id = @Id 

            UNION 

            SELECT [name], [display_name], [enabled], [instance_tag], [instance_group], [sql_instance], [database_name], [object_name], [query_name], [parameter1], [parameter2], [parameter3], [parameter4], [parameter5], [parameter6], [parameter7], [parameter8], [parameter9], ISNULL([notify],1) AS [notify], [display_properties], [notification_delay], [tags], [severity], [issue_description_template]
            FROM all_predicates AS ap
            WHERE ap.source = 'STANDARD'
                AND EXISTS (
                    SELECT * 
                    FROM Predicates AS p
                    WHERE p.predicate_id = ap.predicate_id
                        AND p.client_predicate_id = @Id
                )

            ) AS sourceData
        )
    BEGIN

        PRINT 'rows are the same, delete'

        DELETE p
        FROM Predicates AS P
        WHERE P.client_predicate_id = @Id;

    END    
END", parms);
        }

        /// <summary>
        /// Deletes only from the Predicates table, by client id. An id with no row there affects
        /// nothing and raises no error.
        /// </summary>
        public async Task DeletePredicate(Guid Id)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(@"
                DELETE FROM Predicates WHERE client_predicate_id = @Id
            ", new { Id });
        }

    }
}
