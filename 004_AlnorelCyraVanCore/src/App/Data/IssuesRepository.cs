/*
 * Reads and changes issue rows in a SQL Server database through Dapper, opening a new
 * SqlConnection for each call from a stored connection string. Shared SQL fragments are spliced
 * into the query strings: the issue select list, the recursive server-group CTE, the FROM/WHERE
 * text built by GetSearchQuery, and a predicate-scoped filter template. Because of this, listing,
 * counting, grouping and bulk closing all apply the same joins and conditions. Dapper
 * multi-mapping splits each row into an entity plus raw JSON columns, which ParseIssue, ParseTags
 * or ParsePredicateTags turn into string lists. The class also records exclusions in the
 * Predicates table, selects and stamps issues for notification, and reads evaluation results,
 * compliance tables and evaluation attachments.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Models;
using Alnorel.CyraVan.Core.Util;
using System.Text.Json;


namespace Alnorel.CyraVan.Core.App.Data
{
    /// <summary>
    /// Keeps only a connection string and an optional logger between calls, so no method depends on
    /// another having run first.
    /// </summary>
    internal class IssuesRepository : IIssuesRepository
    {

        /// <summary>
        /// Taken from SqlConnectionInfo at construction; every method builds its own short-lived
        /// SqlConnection from it.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Stays null when the one-argument constructor is used, which is why every logging call
        /// goes through the null-conditional operator.
        /// </summary>
        private readonly ILogger<IssuesRepository> _logger;
        /// <summary>
        /// The aliases match Issue property names so Dapper can map them by name. SqlInstance and
        /// DatabaseName come from the issue row itself when evaluationresult_id is null, and from
        /// the evaluation result otherwise. The text expects the issue table aliased as i and the
        /// results table as e. Callers append further columns, each starting with a comma.
        /// </summary>
        private const string _selectList
                = """
            SELECT [Flag]                   as Flag
                  ,i.[issue_id]             as Id
                  ,i.[evaluationresult_id]  as EvaluationResultId
                  ,[title]                  as Title
                  ,i.[description]          as Description
                  ,[creation_date_utc]      as CreationDate
                  ,[closed_date_utc]        as ClosedDate
                  ,[closed_notes]           as ClosedNotes
                  ,[closed_user_id]         as ClosedUserId
                  ,[notify_date_utc]        as NotifyDate
                  ,e.compliance_object      as EvaluationResultData
                  ,CASE WHEN i.[evaluationresult_id] IS NULL THEN i.server_name ELSE e.sql_instance END   as SqlInstance
                  ,CASE WHEN i.[evaluationresult_id] IS NULL THEN i.database_name ELSE e.database_name END as DatabaseName
                  ,e.object_name            as ObjectName
                  ,i.[severity]             as Severity
            """;

        /// <summary>
        /// Recursive CTE that gives each server group the JSON array of names on its path from the
        /// root. Root groups (no parent) start as a one-element array. Each child appends its own
        /// name to its parent's array, so a root named A with a child B yields ["A"] and ["A","B"].
        /// As a CTE, it must open the statement that joins allServerGroups, so callers place it
        /// before everything else.
        /// </summary>
        private const string _ServerGroupsCTE = """
            WITH allServerGroups AS (
                SELECT *, allgroups = JSON_MODIFY('[]','append $',name) 
                FROM ServerGroups
                WHERE parent_group_id IS NULL

                UNION ALL

                SELECT sg.*, allgroups = JSON_MODIFY(asg.allgroups,'append $',sg.name) 
                FROM allServerGroups AS asg
                INNER JOIN ServerGroups AS sg
                    ON sg.parent_group_id = asg.server_group_id
            )
            """;
        private const string _IssuesByFilterSql = """
            SELECT {0}
            FROM issues AS iss
            INNER JOIN PolicyEvaluationResults AS PER
                ON iss.evaluationresult_id = PER.evaluationresult_id
            LEFT JOIN Servers AS Q
                ON REPLACE(Q.server_name, '\', ':') = PER.sql_instance
            LEFT JOIN allServerGroups AS G
                ON G.server_group_id = Q.server_group_id
            CROSS APPLY(
                SELECT TOP (1) *
                FROM all_predicates AS prs
                WHERE prs.predicate_id = PER.predicate_id
                ORDER BY CASE source WHEN 'LOCAL' THEN 1 ELSE 2 END
            ) AS ap
            WHERE ap.predicate_id = (
                    SELECT TOP(1) ap2.predicate_id
                    FROM issues AS iss2
                    INNER JOIN PolicyEvaluationResults AS PER2
                        ON iss2.evaluationresult_id = PER2.evaluationresult_id
                    INNER JOIN all_predicates AS ap2
                        ON ap2.predicate_id = PER2.predicate_id
                    WHERE iss2.issue_id = @Id
                )
                AND iss.closed_date_utc IS NULL
                AND (
                    EXISTS(SELECT * FROM OPENJSON(CASE WHEN ISJSON(Q.tags) = 0 THEN NULL ELSE Q.tags END) WHERE value = @serverTag) 
                    OR @serverTag IS NULL
                ) 
                AND (
                    EXISTS(SELECT * FROM OPENJSON(CASE WHEN ISJSON(G.allgroups) = 0 THEN NULL ELSE G.allgroups END) WHERE value = @serverGroupName) 
                    OR @serverGroupName IS NULL
                ) 
                AND (PER.sql_instance = @sqlInstance OR @sqlInstance IS NULL) 
                AND (PER.database_name = @databaseName OR @databaseName IS NULL)
                AND (PER.object_name = @objectName OR @objectName IS NULL)
            """;
        /// <summary>
        /// With this constructor no logger is set, so error and cancellation paths skip logging but
        /// still behave the same.
        /// </summary>
        public IssuesRepository(SqlConnectionInfo connectionInfo)
        {
            _connectionString = connectionInfo.ConnectionString;
        }
        /// <summary>
        /// Sets the logger as well, used by the paged listing, counting, notification and
        /// unlicensed-sync methods.
        /// </summary>
        public IssuesRepository(SqlConnectionInfo connectionInfo,ILogger<IssuesRepository> logger)
        {
            _connectionString = connectionInfo.ConnectionString;
            _logger = logger;
        }
        /// <summary>
        /// Overwrites notes, closing date and user by id, even if the issue was already closed. The
        /// date comes from the application server's UTC clock, and an unknown id updates nothing.
        /// </summary>
        public async Task CloseIssueAsync(Guid id, string note, string userId)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(
                """
                UPDATE [dbo].[Issues]
                SET 
                    closed_notes = @note,
                    closed_date_utc = @closedDate,
                    closed_user_id = @userId
                WHERE 
                    [issue_id] = @id
                """, new { id, note, closedDate = DateTime.UtcNow, userId });
        }
        /// <summary>
        /// Closes, in one UPDATE, every open issue that the filter template selects for the
        /// predicate of issue id, narrowed by the scope arguments, where a null argument matches
        /// all. GetIssueNumber with the same arguments counts exactly these rows. The closing date
        /// here comes from the database's GETUTCDATE rather than the application clock.
        /// </summary>
        public async Task CloseIssueByExclusionEngineAsync( Guid id, string serverTag, string serverGroupName, string sqlInstance, string databaseName, string objectName, string userId)
        {
            // The CTE goes first, and the formatted template becomes the derived table s, which is
            // updated in place. The SET columns all belong to the issues table, so the update
            // targets only that base table.
            var sql = $"""
                {_ServerGroupsCTE}
                UPDATE s
                SET closed_date_utc = GETUTCDATE(), 
                    closed_notes = 'Closed by exclusion engine',
                    closed_user_id = @userId
                FROM (
                    {string.Format(_IssuesByFilterSql, "iss.*")}
                ) AS s
                """;
            using var connection = new SqlConnection(_connectionString);
            // No cancellation token is passed, so this update cannot be cancelled by the caller.
            await connection.ExecuteAsync(
                new CommandDefinition(
                    sql,
                    new { id, serverTag, serverGroupName, sqlInstance, databaseName, objectName, userId},
                    flags: CommandFlags.Buffered
                )
            );
        }
        
        public Task DeleteAsync(Guid id)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns every issue, open and closed, newest first. The issue_id tie-break gives rows
        /// with equal creation times a fixed order. Dapper splits each row at the column named
        /// tags, and ParseTags turns that raw JSON into the issue's tag list.
        /// </summary>
        public async Task<IEnumerable<Issue>> GetAllAsync()
        {
            using var connection = new SqlConnection(_connectionString);
            return await 
                connection
                .QueryAsync<Issue, string, Issue>(
                    $"""
                        {_selectList}  , i.tags
                        FROM [dbo].[Issues] i
                          LEFT JOIN PolicyEvaluationResults e ON i.[evaluationresult_id] = e.evaluationresult_id
                        ORDER BY i.creation_date_utc DESC, i.issue_id
                        """,
                    (s,tags) => ParseTags(s, tags),
                    splitOn: "tags"
                );
        }
        /// <summary>
        /// Counts rows using the same FROM/WHERE text as the paged GetAllAsync, so totals and pages
        /// agree for the same filter. Cancellation, whether detected before the query or raised
        /// during it, yields 0 instead of an exception.
        /// </summary>
        public async Task<long> CountAsync(IssuesFilterModel filter, CancellationToken cancellationToken)
        {
            // Returning here avoids opening a connection at all when the caller has already
            // cancelled.
            if (cancellationToken.IsCancellationRequested)
                return 0;

            // The same recursive group CTE as _ServerGroupsCTE is written inline here. It must
            // stay identical so that counts use the same group paths as the listing.
            string sql = $"""
                WITH allServerGroups AS (
                    SELECT *, allgroups = JSON_MODIFY('[]','append $',name) 
                    FROM ServerGroups
                    WHERE parent_group_id IS NULL

                    UNION ALL

                    SELECT sg.*, allgroups = JSON_MODIFY(asg.allgroups,'append $',sg.name) 
                    FROM allServerGroups AS asg
                    INNER JOIN ServerGroups AS sg
                        ON sg.parent_group_id = asg.server_group_id
                ) SELECT Count(*)
                """
                + GetSearchQuery(filter);
            try
            {
                using var connection = new SqlConnection(_connectionString);
                // Backslashes become colons to match the stored sql_instance form, so "HOST\INST"
                // is sent as "HOST:INST". The SQL also wraps filterText in '%', giving a pattern
                // like %%abc%%, which matches the same rows as %abc%. Blank text is sent as null,
                // but its condition is then absent from the SQL anyway.
                return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, new
                {
                    sqlInstanceName = filter.SqlInstanceName?.Replace("\\", ":"),
                    filterText = string.IsNullOrWhiteSpace(filter.FilterText) ? null : "%" + filter.FilterText + "%",
                    predicateId = filter.PredicateId,
                    severity = filter.Severity,
                },
                default,
                default,
                default,
                CommandFlags.Buffered,
                cancellationToken
                )
                   );
            }
            catch (OperationCanceledException _) { return 0; }
            catch (Microsoft.Data.SqlClient.SqlException ex) when 
                (ex.IsCancellation(cancellationToken)) 
            {
                // Some cancellations surface from SqlClient as SqlException instead of
                // OperationCanceledException. When IsCancellation ties the exception to this
                // token, it is logged at debug level and treated like the early-cancel case.
                _logger?.LogDebug(ex, "CountAsync cancelled");
                return 0; 
            }
            catch (Microsoft.Data.SqlClient.SqlException ex)
            {
                // Any other SQL failure is logged and rethrown with its original stack trace.
                _logger?.LogError(ex, "Error on CountAsync");
                throw;
            }
        }
        /// <summary>
        /// Builds the FROM and WHERE text shared by listing, counting, grouping and bulk closing.
        /// It starts with "WHERE 1 = 1" so each optional condition can simply append " AND …". It
        /// only references parameters; every caller must bind sqlInstanceName, severity, filterText
        /// and predicateId under those names and must emit the allServerGroups CTE first. Callers
        /// may append further AND conditions, because the text always ends inside the WHERE clause.
        /// </summary>
        private  string GetSearchQuery(IssuesFilterModel filter, bool withPredicates = false)
        {
            // All joins are LEFT, so issues without an evaluation result, a known server, a group
            // or a job are kept. The Jobs join yields one row per matching job, so an issue with
            // two jobs appears twice in lists and counts. Server names are compared with
            // backslashes turned into colons to match sql_instance.
            var sqlQuery = """
                FROM [dbo].[Issues] AS i
                LEFT JOIN PolicyEvaluationResults AS e 
                    ON i.[evaluationresult_id] = e.evaluationresult_id 
                LEFT JOIN dbo.Servers AS s 
                    ON REPLACE(s.server_name , '\', ':' ) = e.sql_instance
                LEFT JOIN allServerGroups AS g 
                    ON s.server_group_id = g.server_group_id
                LEFT JOIN [dbo].[Jobs] as j
                    ON i.issue_id = j.issue_id
                """;
            // CROSS APPLY drops any outer row for which the inner query returns nothing. Issues
            // without an evaluation result (null predicate_id) or without a matching predicate
            // therefore disappear when withPredicates is true. Among several rows for one
            // predicate, the 'LOCAL' source wins.
            if(withPredicates)
                sqlQuery += " CROSS APPLY ( SELECT TOP(1) * FROM all_predicates WHERE e.predicate_id =  predicate_id ORDER BY CASE source WHEN 'LOCAL' THEN 1 ELSE 2 END ) AS p ";
            
            // Every condition added below can assume this WHERE already exists.
            sqlQuery += " WHERE 1 = 1";

            // Flagged filter compares the issue's own Flag column with 1.
            if (filter.ShowOnlyFlagged)
                sqlQuery += " AND i.Flag = 1";
            // Open means no closing date; reopened issues count as open again.
            if (filter.ShowOnlyOpen)
                sqlQuery += " AND i.closed_date_utc is null";

            // Most filters by properties should reference the issue's evaluationresult if it exists;
            // otherwise, they should reference the issue's direct properties.
            // This ensures that issues created manually or from unlicensed instances (without an evaluationresult) are also correctly filtered and displayed.
            if (!string.IsNullOrWhiteSpace(filter.SqlInstanceName))
                sqlQuery += " AND (CASE WHEN i.evaluationresult_id IS NULL THEN i.server_name ELSE e.sql_instance END) = @sqlInstanceName";

            // Severity is matched exactly on the issue's own column, whether or not it has an
            // evaluation result.
            if (!string.IsNullOrWhiteSpace(filter.Severity))
                sqlQuery += " AND i.severity = @severity";

            // Matches when the issue's raw tags JSON text contains the filter, or when any of
            // title, description, instance, database or object does. The VALUES row constructor
            // turns those columns into one searchable column. For issues without an evaluation
            // result the e columns are null, so only tags, title and description can match.
            if (!string.IsNullOrWhiteSpace(filter.FilterText))
            {
                sqlQuery += 
                """
                 AND (i.tags LIKE '%' + @filterText + '%' OR 
                    (EXISTS (
                        SELECT * 
                        FROM (VALUES (i.title),(i.description),(e.sql_instance),(e.database_name),(e.object_name)) AS v(col) 
                        WHERE col LIKE '%' + @filterText + '%' 
                    )))
                """;
            }
            // Filters on the evaluation result's predicate, so manually created issues, whose
            // e.predicate_id is null, never pass this condition.
            if (filter.PredicateId.HasValue)
                sqlQuery += " AND e.predicate_id = @predicateId";

            return sqlQuery;
        }
        /// <summary>
        /// Returns one page of filtered issues. startIndex is a zero-based row offset, so
        /// startIndex 40 with count 20 returns rows 41 to 60. A count of zero or less is sent as 1,
        /// because FETCH NEXT requires a positive row count. Cancellation yields an empty sequence
        /// instead of an exception.
        /// </summary>
        public async Task<IEnumerable<Issue>> GetAllAsync(
            int startIndex,
            int count,
            IssuesFilterModel filter,
            CancellationToken cancellationToken)
        {
            // ServerId and JobId sit before ServerTags, so they still map onto Issue. The three
            // JSON columns must stay in the order named in splitOn, because Dapper hands them to
            // ParseIssue by position.
            string sql = 
                $"""
                {_ServerGroupsCTE}
                {_selectList}
                ,s.server_id as ServerId, j.job_id as JobId, s.tags as ServerTags, g.allgroups as ServerGroupNames, i.tags as IssueTags
                { GetSearchQuery(filter) }
                """;
            // OFFSET/FETCH requires an ORDER BY. The issue_id tie-break keeps page boundaries
            // stable when creation times are equal.
            sql += """

                        ORDER BY i.creation_date_utc DESC, i.issue_id
                        OFFSET @startIndex ROWS FETCH NEXT @count ROWS ONLY
                        """;

            if (cancellationToken.IsCancellationRequested)
                return Enumerable.Empty<Issue>();
            try
            {
                using var connection = new SqlConnection(_connectionString);
             
                // Dapper splits each row into the Issue plus three strings at the ServerTags,
                // ServerGroupNames and IssueTags columns, in that order.
                return await connection
                    .QueryAsync<Issue, string, string, string, Issue >(
                        new CommandDefinition(sql, new
                        {
                            startIndex,
                            count = count <= 0 ? 1 : count,
                            sqlInstanceName = filter.SqlInstanceName?.Replace("\\",":"),
                            filterText = string.IsNullOrWhiteSpace(filter.FilterText) ? 
                                null : "%" + filter.FilterText + "%",
                            predicateId = filter.PredicateId,
                            severity = filter.Severity,
                        },
                            default,
                            default,
                            default,
                            CommandFlags.Buffered,
                            cancellationToken
                        ), 
                        (issue, serverTags,serverGroups,issueTags) => 
                                    ParseIssue(issue, serverTags,serverGroups, issueTags),
                            splitOn :"ServerTags,ServerGroupNames,IssueTags"
                    );
            }
            catch (OperationCanceledException _) { return Enumerable.Empty<Issue>(); }
            catch (Microsoft.Data.SqlClient.SqlException ex) when 
                (ex.IsCancellation(cancellationToken)) 
            {
                // A cancellation raised as SqlException and tied to this token is logged at debug
                // level and returns an empty result, like the early check above.
                _logger?.LogDebug(ex, "GetAllAsync cancelled");
                return Enumerable.Empty<Issue>();
            }
            catch (Microsoft.Data.SqlClient.SqlException ex)
            {
                // Other SQL failures are logged and rethrown unchanged.
                _logger?.LogError(ex, "Error on GetAllAsync");
                throw;
            }

        }
        /// <summary>
        /// Null or empty JSON gives an empty collection; anything else must be a JSON array of
        /// strings. A malformed value throws JsonException out of the whole query. Group names
        /// arrive as the path array built by the CTE, for example ["A","B"]. Unlike ParseTags,
        /// blank tag entries are kept here.
        /// </summary>
        private Issue ParseIssue(Issue issue, string serverTags, string serverGroups,string issueTags)
        {
            issue.ServerTags = 
                string.IsNullOrEmpty(serverTags) ?
                    new List<string>().ToArray() :
                    JsonSerializer.Deserialize<List<string>>(serverTags).ToArray();
            issue.ServerGroupNames =
                string.IsNullOrEmpty(serverGroups) ?
                    new List<string>().ToArray() :
                    JsonSerializer.Deserialize<List<string>>(serverGroups).ToArray();
            issue.Tags =
                string.IsNullOrEmpty(issueTags) ?
                    new List<string>() :
                    JsonSerializer.Deserialize<List<string>>(issueTags);
            return issue;
        }
        /// <summary>
        /// Drops null and whitespace-only tags after deserializing, so ["x",""," "] becomes ["x"].
        /// A malformed JSON value throws.
        /// </summary>
        private Issue ParseTags(Issue issue, string tags)
        {
            var tagList = string.IsNullOrEmpty(tags) ?
                    new List<string>() :
                    JsonSerializer.Deserialize<List<string>>(tags);

            issue.Tags = tagList.Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
            return issue;
        }
         /// <summary>
         /// Groups filtered issues by resolved predicate, returning one row per predicate with its
         /// issue count. The search text is built withPredicates so that alias p exists, which
         /// drops issues that have no resolvable predicate. COUNT(*) OVER () runs after grouping,
         /// so every row carries the number of groups: three predicates give Count 3 on each row.
         /// MAX picks one title, severity and tags value per group, and rows are sorted by that
         /// title.
         /// </summary>
         public async Task<IEnumerable<PredicateIssueModel>> GetPredicatesWithIssuesAsync(IssuesFilterModel filter)
        {
            string sql = 
            $"""
                {_ServerGroupsCTE}
                SELECT 
                    p.predicate_id   as PredicateId,
                    p.name           as PredicateName,
                    COUNT(*)         as IssueCount,
                    MAX(i.title)     as IssueTitle,
                    MAX(p.severity)  as Severity,
                    COUNT(*) OVER () as Count,
                    MAX(p.tags)      as TagsJson
                { GetSearchQuery(filter, withPredicates: true) } 
                GROUP BY p.predicate_id, p.name
                ORDER BY IssueTitle
            """;
            using var connection = new SqlConnection(_connectionString);
            return await connection.QueryAsync<PredicateIssueModel, string, PredicateIssueModel>(
                sql ,
                (model, tagsJson) =>
                {
                    // Tags are parsed tolerantly, so a bad tags value on one predicate does not
                    // fail the whole list.
                    model.Tags = ParsePredicateTags(tagsJson);
                    return model!;
                },
                new
                {
                    sqlInstanceName = filter.SqlInstanceName?.Replace("\\", ":"),
                    filterText = string.IsNullOrWhiteSpace(filter.FilterText) ? null : "%" + filter.FilterText + "%",
                    predicateId = filter.PredicateId,
                    severity = filter.Severity,
                },
                splitOn: "TagsJson"
            );

        }

        /// <summary>
        /// Never throws on bad input. Blank text, the JSON literal null, or malformed JSON all
        /// yield an empty list. Blank entries inside a valid array are removed.
        /// </summary>
        private static List<string> ParsePredicateTags(string tagsJson)
        {
            if (string.IsNullOrWhiteSpace(tagsJson))
                return new List<string>();
            try
            {
                var tags = JsonSerializer.Deserialize<List<string>>(tagsJson);
                return tags?.Where(t => !string.IsNullOrWhiteSpace(t)).ToList() ?? new List<string>();
            }
            catch (JsonException)
            {
                return new List<string>();
            }
        }
       
        /// <summary>
        /// Same query and tag handling as the parameterless GetAllAsync, limited to issues with no
        /// closing date.
        /// </summary>
        public async Task<IEnumerable<Issue>> GetAllOpenAsync()
        {
            using var connection = new SqlConnection(_connectionString);
            return await 
                connection
                .QueryAsync<Issue, string, Issue>(
                    $"""
                        {_selectList}  , i.tags
                        FROM [dbo].[Issues] i
                        LEFT JOIN PolicyEvaluationResults e 
                          ON i.[evaluationresult_id] = e.evaluationresult_id
                        WHERE i.closed_date_utc is null
                        ORDER BY i.creation_date_utc DESC, i.issue_id
                        """,
                    (s, tags) => ParseTags(s, tags),
                    splitOn: "tags"
                );
        }
        /// <summary>
        /// Selects open issues that have not been notified and whose notify flag is null or 1. Each
        /// one is kept when no issue of the same predicate and object was notified yet, or when the
        /// latest such notify date is older than now minus the predicate's delay. For example, a
        /// delay of 60 gives a cutoff of now - 60 minutes.
        /// </summary>
        public async Task<IEnumerable<Issue>> GetAllToNotifyAsync()
        {
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    // max_notify_date_utc is the latest notify date among issues whose evaluation
                    // results share this predicate, instance, database and object. ISNULL makes a
                    // missing database or object match another missing one. For an issue without
                    // an evaluation result, e.predicate_id is null, so the equality never holds
                    // and the value stays null. Such an issue is therefore always selected.
                    const string sql = 
                        """
                              SELECT [Flag]                   as Flag
                              ,i.[issue_id]             as Id
                              ,i.[evaluationresult_id]  as EvaluationResultId
                              ,[title]                  as Title
                              ,i.[description]          as Description
                              ,[creation_date_utc]      as CreationDate
                              ,[closed_date_utc]        as ClosedDate
                              ,[closed_notes]           as ClosedNotes
                              ,[closed_user_id]         as ClosedUserId
                              ,[notify_date_utc]        as NotifyDate
                              ,e.compliance_object      as EvaluationResultData
                              ,CASE WHEN i.[evaluationresult_id] IS NULL THEN i.server_name ELSE e.sql_instance END   as SqlInstance
                              ,CASE WHEN i.[evaluationresult_id] IS NULL THEN i.database_name ELSE e.database_name END as DatabaseName
                              ,e.object_name            as ObjectName
                              ,i.[severity]             as Severity,
                              (SELECT MAX(n.notify_date_utc)
                                  FROM [dbo].[Issues] n
                                  JOIN PolicyEvaluationResults ne ON n.evaluationresult_id = ne.evaluationresult_id
                                  WHERE ne.predicate_id = e.predicate_id AND ne.sql_instance = e.sql_instance
                                    AND ISNULL(ne.database_name, '') = ISNULL(e.database_name, '')
                                    AND ISNULL(ne.object_name, '') = ISNULL(e.object_name, '')
                              ) AS max_notify_date_utc,
                              e.predicate_id
                        FROM [dbo].[Issues] i
                        LEFT JOIN PolicyEvaluationResults e 
                            ON i.evaluationresult_id = e.evaluationresult_id
                        WHERE i.closed_date_utc IS NULL 
                          AND i.notify_date_utc IS NULL
                          AND (i.notify IS NULL OR i.notify = 1)
                        ORDER BY i.creation_date_utc DESC, i.issue_id;
                        """;

                    // Dapper splits at max_notify_date_utc and then at predicate_id, producing a
                    // tuple per row. These two columns must remain last and in this order.
                    var issuesWithDates = await connection.QueryAsync<Issue, DateTime?, Guid?, 
                        (Issue, DateTime?, Guid?)>(
                        sql, 
                        (issue, maxNotifyDate, predicateId) => (issue, maxNotifyDate, predicateId), 
                        splitOn: "max_notify_date_utc,predicate_id");
                    var toNotify = new List<Issue>();
                    foreach (var (issue, maxNotifyDate, predicateId) in issuesWithDates)
                    {
                        // Looks up a delay in minutes for each row, running one or two extra
                        // queries per issue, each on its own connection. With a 60-minute delay, a
                        // group last notified 90 minutes ago passes and one notified 30 minutes
                        // ago is skipped. Issues selected together are not yet stamped, so several
                        // open issues of the same object can all pass in one run.
                        int delay = await GetNotificationDelayForPredicateAsync(predicateId);
                        var notificationDate = DateTime.UtcNow.AddMinutes(-delay);
                        if (!maxNotifyDate.HasValue || notificationDate > maxNotifyDate.Value)
                        {
                            toNotify.Add(issue);
                        }
                    }
                        
                    return toNotify;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the exception itself is rethrown to the
                // caller.
                _logger?.LogError($"Error in GetAllToNotifyAsync: {ex.Message}");
                throw;
            }
        }
        /// <summary>
        /// Returns the predicate's own notification_delay when the id is present and the lookup
        /// yields a non-null value. Otherwise it falls back to the organization value, where a null
        /// column becomes 60. If OrganizationProperties has no row, Dapper returns 0. A zero delay
        /// puts the cutoff at the current time, so any earlier notification no longer holds an
        /// issue back.
        /// </summary>
        private async Task<int> GetNotificationDelayForPredicateAsync(Guid? predicateId)
        {
            if (predicateId.HasValue)
            {
                using var connection = new SqlConnection(_connectionString);
                const string predicateDelaySql = @"SELECT TOP 1 ap.notification_delay 
FROM All_Predicates ap
WHERE ap.predicate_id = @PredicateId;";
                var delay = await connection.ExecuteScalarAsync<int?>(predicateDelaySql, new { PredicateId = predicateId });
                if (delay.HasValue)
                    return delay.Value;
            }
            using (var connection = new SqlConnection(_connectionString))
            {
                const string organizationDelaySql =  @"SELECT TOP 1 COALESCE(notification_delay, 60)
FROM OrganizationProperties;";
                return await connection.ExecuteScalarAsync<int>(organizationDelaySql);
            }
        }
        /// <summary>
        /// Returns one issue with its server, job, server tags, group path and own tags, or null
        /// when the id matches nothing. When several Jobs rows match, only the first mapped row is
        /// returned.
        /// </summary>
        public async Task<Issue> GetAsync(Guid id)
        {
            // The column list repeats _selectList inline, and the joins repeat GetSearchQuery
            // without filters. A change to either must be mirrored here to keep single-issue reads
            // consistent with lists.
            string sql = $"""
                WITH allServerGroups AS (
                    SELECT *, allgroups = JSON_MODIFY('[]','append $',name) 
                    FROM ServerGroups
                    WHERE parent_group_id IS NULL

                    UNION ALL

                    SELECT sg.*, allgroups = JSON_MODIFY(asg.allgroups,'append $',sg.name) 
                    FROM allServerGroups AS asg
                    INNER JOIN ServerGroups AS sg
                        ON sg.parent_group_id = asg.server_group_id
                )  
                SELECT [Flag]                   as Flag
                      ,i.[issue_id]             as Id
                      ,i.[evaluationresult_id]  as EvaluationResultId
                      ,[title]                  as Title
                      ,i.[description]          as Description
                      ,[creation_date_utc]      as CreationDate
                      ,[closed_date_utc]        as ClosedDate
                      ,[closed_notes]           as ClosedNotes
                      ,[closed_user_id]         as ClosedUserId
                      ,[notify_date_utc]        as NotifyDate
                      ,e.compliance_object      as EvaluationResultData
                      ,CASE WHEN i.[evaluationresult_id] IS NULL THEN i.server_name ELSE e.sql_instance END   as SqlInstance
                      ,CASE WHEN i.[evaluationresult_id] IS NULL THEN i.database_name ELSE e.database_name END as DatabaseName
                      ,e.object_name            as ObjectName
                      ,i.[severity]             as Severity 
                    ,s.server_id as ServerId, j.job_id AS JobId, s.tags as ServerTags
                    ,g.allgroups as ServerGroupNames, i.tags as IssueTags
                FROM [dbo].[Issues] AS i
                LEFT JOIN PolicyEvaluationResults AS e 
                    ON i.[evaluationresult_id] = e.evaluationresult_id
                LEFT JOIN dbo.Servers AS s 
                    ON REPLACE(s.server_name , '\', ':' ) = e.sql_instance
                LEFT JOIN allServerGroups AS g 
                    ON s.server_group_id = g.server_group_id
                LEFT JOIN [dbo].[Jobs] as j
                    ON i.issue_id = j.issue_id
                WHERE i.issue_id = @id
                """;
            using var connection = new SqlConnection(_connectionString);
            // The split columns and their order match the paged listing, so ParseIssue receives
            // the same three JSON strings.
            var result = await connection .
                    QueryAsync<Issue, string, string, string, Issue>(
                        sql,
                        (issue, serverTags,serverGroups,issueTags) => ParseIssue(issue, serverTags,serverGroups, issueTags),
                        new { id },
                        splitOn:"ServerTags,ServerGroupNames,IssueTags"
                    );
            return result.FirstOrDefault();
        }

        /// <summary>
        /// Inserts a manual issue with no evaluation result, so later reads take its instance and
        /// database from this row. The id comes from NEWID() and the creation time from
        /// GETUTCDATE(); entity.Id is neither used nor returned. Tags are stored as JSON text.
        /// </summary>
        public async Task InsertAsync(Issue entity)
        {
            var jsonTags = System.Text.Json.JsonSerializer.Serialize(entity.Tags);
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.ExecuteAsync(
                        """
                        INSERT INTO [dbo].[Issues]
                            ([issue_id]
                            ,[title]
                            ,[description]
                            ,[creation_date_utc]
                            ,[server_name]
                            ,[database_name]
                            ,[tags]
                            ,[severity])
                        VALUES
                            (NEWID()
                            , @Title  
                            ,@Description
                            ,GETUTCDATE()
                            ,@SqlInstance
                            ,@DatabaseName
                            ,@Tags
                            ,@Severity)
                        """
                        , new { entity.Title, entity.Description, entity.SqlInstance, entity.DatabaseName, Tags = jsonTags ?? "[]", entity.Severity });
                }
            }
            catch (Exception)
            {

                throw;
            }
        }
        /// <summary>
        /// Clears the closing date and user but keeps closed_notes, so a later read of a reopened
        /// issue still shows the old notes.
        /// </summary>
        public async Task ReopenIssueAsync(Guid id)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync("""
                UPDATE [dbo].[Issues]
                SET 
                    closed_date_utc = null,
                    closed_user_id = null
                WHERE 
                    [issue_id] = @id
                """, new { id });
        }


        /// <summary>
        /// Runs both updates as one batch inside a transaction. The first changes all editable
        /// fields, but only for issues without an evaluation result. The second changes just notes
        /// and tags, and only when the row's evaluation result equals issue.EvaluationResultId. If
        /// that value is null, the '=' comparison is never true, so at most one of the two
        /// statements changes the row.
        /// </summary>
        public async Task UpdateAsync(Issue issue)
        {
            var jsonTags = System.Text.Json.JsonSerializer.Serialize(issue.Tags);

            using var connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(
                """

                BEGIN TRANSACTION

                UPDATE [dbo].[Issues]
                SET [title]             = @Title
                    ,[description]      = @Description
                    ,[server_name]      = @SqlInstance
                    ,[database_name]    = @DatabaseName
                    ,[closed_notes]     = @ClosedNotes
                    ,[tags]             = @Tags
                FROM[dbo].[Issues] AS i
                LEFT JOIN PolicyEvaluationResults AS e 
                    ON i.[evaluationresult_id] = e.evaluationresult_id 
                WHERE [issue_id] = @Id 
                AND i.evaluationresult_id IS null;


                UPDATE [dbo].[Issues]
                SET [closed_notes] = @ClosedNotes,
                    [tags] = @Tags
                FROM[dbo].[Issues] AS i
                LEFT JOIN PolicyEvaluationResults AS e 
                    ON i.[evaluationresult_id] = e.evaluationresult_id
                WHERE [issue_id] = @Id 
                    AND i.evaluationresult_id = @EvaluationResultId;

                COMMIT 
                """, 
                new {
                        issue.Id,
                        issue.EvaluationResultId,
                        issue.Title,
                        issue.Description,
                        issue.SqlInstance,
                        issue.DatabaseName,
                        issue.ClosedNotes,
                        Tags = jsonTags ?? "[]"
                    });
        }

        /// <summary>
        /// Closes every issue matched by the same filter text as the listing, then keeps only rows
        /// that are still open. Notes are not set. The closing date is the application server's UTC
        /// clock, shared by all rows in the statement.
        /// </summary>
        public async Task CloseIssuesAsync(IssuesFilterModel filter, string userId)
        {
            var sql = $"""
                {_ServerGroupsCTE}
                UPDATE i
                SET 
                    i.closed_date_utc = @closedDate,
                    i.closed_user_id = @userId
                {GetSearchQuery(filter)}
                    AND i.closed_date_utc IS null
                """;
            using var connection = new SqlConnection(_connectionString);
            // Parameters are prepared exactly as in CountAsync and GetAllAsync, so a bulk close
            // affects the rows those methods showed for the same filter.
            await connection.ExecuteAsync(sql, new
            {
                sqlInstanceName = filter.SqlInstanceName?.Replace("\\", ":"),
                filterText = string.IsNullOrWhiteSpace(filter.FilterText) ? null : "%" + filter.FilterText + "%",
                predicateId = filter.PredicateId,
                severity = filter.Severity,
                userId,
                closedDate = DateTime.UtcNow
            });
        }

        public async Task CloseIssuesAsync(IEnumerable<Guid> ids, string userId)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(
                """
                    UPDATE [dbo].[Issues]
                    SET 
                        closed_date_utc = @closedDate,
                        closed_user_id = @userId
                    WHERE 
                        [issue_id] in @ids
                        AND closed_date_utc is NULL
                    """
                    
                , new { ids = ids, userId, closedDate = DateTime.UtcNow });
        }

        /// <summary>
        /// Stamps notify_date_utc on the given issues in batches of 1000 ids, all inside one
        /// transaction, so either every batch is kept or none is. Issues that already have a notify
        /// date are left unchanged.
        /// </summary>
        public async Task SetNotifiedAsync(IEnumerable<Guid> ids)
        {
            using(var connection = new SqlConnection(_connectionString))
            {
                // The connection has to be open before BeginTransaction can be called.
                await connection.OpenAsync();
                using (var transaction = connection.BeginTransaction())
                {
                    bool exit = false;
                    int index = 0;

                    try
                    {
                        while (!exit)
                        {
                            // Each batch takes 1000 ids, keeping every command under SQL Server's
                            // parameter limit. With 2500 ids, batches cover 0–999, 1000–1999 and
                            // 2000–2499, and then index 3000 ends the loop. With exactly 1000 ids,
                            // a second, empty batch runs and updates nothing.
                            var idList = ids.Skip(index).Take(1000).ToArray();
                            index += 1000;
                            exit = index > ids.Count();

                            // DateTime.UtcNow is read once per batch, so different batches can
                            // carry slightly different timestamps.
                            await connection.ExecuteAsync(
                                """
                            UPDATE [dbo].[Issues]
                            SET 
                                [notify_date_utc] = @date
                            WHERE 
                                [issue_id] in @idList
                                AND [notify_date_utc] is NULL
                            """,
                            new
                            {
                                idList = idList,
                                date = DateTime.UtcNow
                            }, transaction);
                        }                        
                        await transaction.CommitAsync();
                    }
                    catch (Exception)
                    {
                        // Any failure undoes every batch already run in this call before the
                        // exception is rethrown.
                        await transaction.RollbackAsync();
                        throw;
                    }

                }
            }
         }
        
        public async Task AddExclusion(Guid Id, string serverTags, string serverGroupName, string sqlInstance, string databaseName, string objectName)
        {
            using var connection = new SqlConnection(_connectionString);
            // @@ROWCOUNT is read straight after the UPDATE, so no statement may be placed between
            // them without changing which branch runs.
            await connection.ExecuteAsync(
                """

                DECLARE @predicateId uniqueidentifier; 

                SELECT TOP(1) @predicateId = predicate_id
                FROM all_predicates AS PRE
                WHERE predicate_id = (
                    SELECT predicate_id
                    FROM PolicyEvaluationResults AS PER
                    INNER JOIN issues AS ISS
                        ON PER.evaluationresult_id = ISS.evaluationresult_id
                    LEFT JOIN Servers AS Q
                        ON REPLACE(Q.server_name, '\', ':') = PER.sql_instance
                    LEFT JOIN ServerGroups AS G
                        ON G.server_group_id = Q.server_group_id
                    WHERE issue_id = @id
                )
                ORDER BY CASE source WHEN 'LOCAL' THEN 1 ELSE 2 END
                --print @predicateId;
                

                UPDATE [dbo].[Predicates]
                SET enabled = 0
                WHERE 
                    predicate_id = @predicateId 
                    AND (instance_tag = @serverTags OR (instance_tag IS NULL AND @serverTags IS NULL))
                    AND (instance_group = @serverGroupName OR (instance_group IS NULL AND @serverGroupName IS NULL))
                    AND (sql_instance = @sqlInstance OR (sql_instance IS NULL AND @sqlInstance IS NULL))
                    AND ([database_name] = @databaseName OR ([database_name] IS NULL AND @databaseName IS NULL))
                    AND ([object_name] = @objectName OR ([object_name] IS NULL AND @objectName IS NULL));

                IF @@ROWCOUNT = 0
                BEGIN

                    INSERT INTO [dbo].[Predicates]
                        (predicate_id, policy_id, class_name, name, enabled, instance_tag, instance_group, sql_instance, database_name, object_name, 
                        query_name, parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, parameter8, parameter9, 
                        notify, display_properties, notification_delay, tags )
                    SELECT TOP(1)
                        predicate_id, policy_id, class_name, name, 0, @serverTags, @serverGroupName, @sqlInstance, @databaseName,  @objectName, 
                        query_name, parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, parameter8, parameter9,
                        notify, display_properties, notification_delay, tags 
                        FROM [dbo].[all_predicates]
                    WHERE predicate_id = @predicateId
                    ORDER BY CASE source WHEN 'STANDARD' THEN 1 ELSE 2 END
                END

                """,
                new
                {
                    id = Id,
                    serverTags = serverTags,
                    serverGroupName = serverGroupName,
                    sqlInstance,
                    databaseName,
                    objectName 
                });

        }
        /// <summary>
        /// Counts the open issues that CloseIssueByExclusionEngineAsync would close for the same
        /// arguments. Both use the same template, differing only in the select list.
        /// </summary>
        public async Task<long> GetIssueNumber(Guid Id, string serverTag, string serverGroupName, string sqlInstance, string databaseName, string objectName)
        {
            var sql = $"""
                
                {_ServerGroupsCTE}
                {string.Format(_IssuesByFilterSql, "COUNT(*)")}
                """;
            using var connection = new SqlConnection(_connectionString);
            return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql,new
            {
                id = Id,
                serverTag = serverTag,
                serverGroupName = serverGroupName,
                sqlInstance,
                databaseName,
                objectName 
            })
            );
        }
        /// <summary>
        /// Sets the issue's Flag column; an unknown id changes nothing.
        /// </summary>
        public async Task Flag(Guid Id, bool flag)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(
            """
            UPDATE [dbo].[Issues]
            SET Flag = @flag
            WHERE issue_id = @Id
            """, new { Id, flag });
        }

        /// <summary>
        /// A null id returns null without querying. For an id with no row, QueryFirstAsync throws
        /// instead of returning null.
        /// </summary>
        public async Task<PolicyEvaluationResult> GetPolicyEvaluationResultsAsync(Guid? evalId)
        {
            if (!evalId.HasValue) return null;

            const string sql = """
                    SELECT 
                    [evaluationresult_id] AS [EvaluationResultId],
                    [policy_evaluation_summary_id] AS [PolicyEvaluationSummaryId],
                    [evaluation_date_utc] AS [EvaluationDateUtc],
                    [instance_tag] AS [InstanceTag],
                    [instance_group] AS [InstanceGroup],
                    [sql_instance] AS [SqlInstance],
                    [database_name] AS [DatabaseName],
                    [object_name] AS [ObjectName],
                    [query_name] AS [QueryName],
                    [compliance_object] AS [ComplianceObject],
                    [policy_id] AS [PolicyId],
                    [predicate_id] AS [PredicateId],
                    [outcome] AS [Outcome],
                    [expected] AS [Expected],
                    [actual] AS [Actual],
                    [message] AS [Message],
                    [property_name] AS [PropertyName],
                    [client_predicate_id] AS [ClientPredicateId]
                FROM [dbo].[PolicyEvaluationResults]
                WHERE [evaluationresult_id] = @evalId
                """;

            using var connection = new SqlConnection(_connectionString);
            return await connection.QueryFirstAsync<PolicyEvaluationResult>(sql, new { evalId });
        }

        /// <summary>
        /// Reads every evaluation result without any filter or order.
        /// </summary>
        public async Task<IEnumerable<PolicyEvaluationResult>> GetAllPolicyEvaluationResultsAsync()
        {
            const string sql = """
                SELECT 
                    [evaluationresult_id] AS [EvaluationResultId],
                    [policy_evaluation_summary_id] AS [PolicyEvaluationSummaryId],
                    [evaluation_date_utc] AS [EvaluationDateUtc],
                    [instance_tag] AS [InstanceTag],
                    [instance_group] AS [InstanceGroup],
                    [sql_instance] AS [SqlInstance],
                    [database_name] AS [DatabaseName],
                    [object_name] AS [ObjectName],
                    [query_name] AS [QueryName],
                    [compliance_object] AS [ComplianceObject],
                    [policy_id] AS [PolicyId],
                    [predicate_id] AS [PredicateId],
                    [outcome] AS [Outcome],
                    [expected] AS [Expected],
                    [actual] AS [Actual],
                    [message] AS [Message],
                    [property_name] AS [PropertyName],
                    [client_predicate_id] AS [ClientPredicateId]
                FROM [dbo].[PolicyEvaluationResults]
                """;

            using var connection = new SqlConnection(_connectionString);
            return await connection.QueryAsync<PolicyEvaluationResult>(sql);
        }

        /// <summary>
        /// Returns evaluation results attached to open issues whose predicate name is in the list.
        /// Dapper expands the list for IN. EXISTS keeps several predicate rows with the same id
        /// from duplicating results. A result linked to two open issues still appears once per
        /// issue because of the join.
        /// </summary>
        public async Task<IEnumerable<PolicyEvaluationResult>> GetPolicyEvaluationResultsForPredicatesAsync(List<string> predicateNames)
        {
            const string sql = """
                SELECT 
                    per.[evaluationresult_id] AS [EvaluationResultId],
                    per.[policy_evaluation_summary_id] AS [PolicyEvaluationSummaryId],
                    per.[evaluation_date_utc] AS [EvaluationDateUtc],
                    per.[instance_tag] AS [InstanceTag],
                    per.[instance_group] AS [InstanceGroup],
                    per.[sql_instance] AS [SqlInstance],
                    per.[database_name] AS [DatabaseName],
                    per.[object_name] AS [ObjectName],
                    per.[query_name] AS [QueryName],
                    per.[compliance_object] AS [ComplianceObject],
                    per.[policy_id] AS [PolicyId],
                    per.[predicate_id] AS [PredicateId],
                    per.[outcome] AS [Outcome],
                    per.[expected] AS [Expected],
                    per.[actual] AS [Actual],
                    per.[message] AS [Message],
                    per.[property_name] AS [PropertyName],
                    per.[client_predicate_id] AS [ClientPredicateId]
                FROM [dbo].[PolicyEvaluationResults] AS per
                INNER JOIN [dbo].[Issues] AS i
                    ON per.evaluationresult_id = i.evaluationresult_id
                WHERE i.closed_date_utc IS NULL
                    AND EXISTS (
                        SELECT *
                        FROM [dbo].[All_Predicates] AS p
                        WHERE per.predicate_id = p.predicate_id
                            AND p.name IN @PredicateNames
                    )
                """;

            using var connection = new SqlConnection(_connectionString);
            return await connection.QueryAsync<PolicyEvaluationResult>(sql, new { PredicateNames = predicateNames });
        }
        public async Task<List<Dictionary<string, object>>> RetrieveComplianceTableAsync(string tableName)
        {
            // Wraps the name in brackets within the compliance schema, doubling any closing
            // bracket so the name reads as one bracketed identifier: a]b becomes [a]]b].
            var query = "SELECT * FROM [compliance].[" + tableName?.Replace("]", "]]") + "]";
            using var connection = new SqlConnection(_connectionString);
            var results = new List<Dictionary<string, object>>();
            try
            {
                await connection.OpenAsync();
               
                using (var command = new SqlCommand(query, connection))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    // Each row becomes a dictionary from column name to value. SQL NULLs arrive as
                    // DBNull.Value, and a repeated column name keeps only its last value.
                    while (await reader.ReadAsync())
                    {
                        var row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                        row[reader.GetName(i)] = reader.GetValue(i);
                        }
                        results.Add(row);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including opening the connection, is rethrown as a plain Exception
                // whose message holds the query text and the original message.
                throw new Exception($"Error executing query: {query}. Exception: {ex.Message}");
            }
            return results;
        }
        /// <summary>
        /// Returns the first issue tied to the evaluation result, or null. Id, Flag and Severity
        /// are not selected, so they keep their defaults. SqlInstance here comes from the issue's
        /// own server_name column.
        /// </summary>
        public async Task<Issue> GetIssueFromEvaluationAsync(Guid evaluationResultId)
        {
            const string sql = """
                SELECT 
                    evaluationresult_id     as [EvaluationResultId],
                    title                   as [Title],
                    description             as [Description],
                    creation_date_utc       as [CreationDate],
                    closed_date_utc         as [ClosedDate],
                    closed_notes            as [ClosedNotes],
                    server_name             as [SqlInstance],
                    database_name           as [DatabaseName]
                FROM 
                    [dbo].[Issues]
                WHERE 
                    [evaluationresult_id] = @EvaluationResultId
                """;

            using var connection = new SqlConnection(_connectionString);
            return await connection.QueryFirstOrDefaultAsync<Issue>(sql, new { EvaluationResultId = evaluationResultId });
        }


        public async Task UpdateEvaluationAttachmentAsync(PolicyEvaluationAttachment attachment)
        {
            // Upsert keyed by evaluation result and timezone. An existing row gets its charts
            // replaced and its attachment id overwritten with the new one.
            const string sql = """
                IF EXISTS (
                    SELECT 1
                    FROM [dbo].[PolicyEvaluationAttachments]
                    WHERE [evaluationresult_id] = @EvaluationResultId
                      AND [timezone] = @TimeZone
                )
                BEGIN
                    UPDATE [dbo].[PolicyEvaluationAttachments]
                    SET 
                        [policy_evaluation_attachment_id] = @PolicyEvaluationAttachmentId,
                        [issue_chart] = @IssueGraph,
                        [assessment_chart] = @AssessmentGraph
                    WHERE 
                        [evaluationresult_id] = @EvaluationResultId
                        AND [timezone] = @TimeZone;
                END
                ELSE
                BEGIN
                    INSERT INTO [dbo].[PolicyEvaluationAttachments] (
                        [policy_evaluation_attachment_id],
                        [issue_chart],
                        [assessment_chart],
                        [evaluationresult_id],
                        [timezone]
                    )
                    VALUES (
                        @PolicyEvaluationAttachmentId,
                        @IssueGraph,
                        @AssessmentGraph,
                        @EvaluationResultId,
                        @TimeZone
                    );
                END
                """;

            using var connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, new
            {
                attachment.PolicyEvaluationAttachmentId,
                attachment.IssueGraph,
                attachment.AssessmentGraph,
                attachment.EvaluationResultId,
                attachment.TimeZone
            });
        }

        /// <summary>
        /// An exact match on evaluation result and timezone is returned as stored. Otherwise, if
        /// any attachment exists for the evaluation result under another timezone, the method
        /// returns a stub carrying only the two ids, with chart fields left unset. Only when no
        /// attachment exists at all does it return null.
        /// </summary>
        public async Task<PolicyEvaluationAttachment> GetEvaluationAttachmentAsync(Guid evaluationResultId, string timezone)
        {
            const string sql = """
                SELECT 
                    [policy_evaluation_attachment_id] AS PolicyEvaluationAttachmentId,
                    [issue_chart] AS IssueGraph,
                    [assessment_chart] AS AssessmentGraph,
                    [evaluationresult_id] AS EvaluationResultId,
                    [timezone] AS Timezone
                FROM 
                    [dbo].[PolicyEvaluationAttachments]
                WHERE 
                    [evaluationresult_id] = @EvaluationResultId
                    AND [timezone] = @Timezone
                """;

            using var connection = new SqlConnection(_connectionString);
            var result = await connection.QueryFirstOrDefaultAsync<PolicyEvaluationAttachment>(sql, new
            {
                EvaluationResultId = evaluationResultId,
                Timezone = timezone
            });

            if (result != null)
                return result;

            // If no attachment found, check if EvaluationResultId is valid
            const string findEvaluationSql = """
                SELECT 
                    COUNT(*)
                FROM 
                    [dbo].[PolicyEvaluationAttachments]
                WHERE 
                    [evaluationresult_id] = @EvaluationResultId
                """;

            // Reuses the connection from the first query; Dapper opens and closes it around each
            // call because it was never opened explicitly.
            int count = await connection.ExecuteScalarAsync<int>(findEvaluationSql, new { EvaluationResultId = evaluationResultId });
            
            if(count > 0)
            {
                return new PolicyEvaluationAttachment
                {
                    EvaluationResultId = evaluationResultId,
                    TimeZone = timezone,
                };
            }

            return null;
        }

        /// <summary>
        /// Runs the CreateUnlicensedServersIssues stored procedure. Failures opening the connection
        /// propagate to the caller, while errors from the procedure itself are logged and do not
        /// reach the caller.
        /// </summary>
        public async Task SyncUnlicensedInstanceIssuesAsync()
        {
           _logger?.LogDebug("SyncUnlicensedInstanceIssuesAsync starting");
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            try
            {
                await connection.ExecuteAsync("EXEC CreateUnlicensedServersIssues;");

                _logger?.LogDebug("SyncUnlicensesInstanceIssuesAsync processed.");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex,"Error in SyncUnlicensesInstanceIssuesAsync");
                return; // Ignore the error if the stored procedure does not exist. 
            }

        }
    }
}
