/*
 * Stores query definitions in Queries and links them to server agents through AgentQueries, where
 * server_agent_id holds an agent's GUID as text or '*' meaning every agent. Each method opens its
 * own SqlConnection from the connection string captured at construction, and Dapper maps the
 * aliased columns onto Query properties. Reads by agent match either the agent's own rows or a '*'
 * row. AssignQueriesToAgentAsync keeps the '*' form consistent: inside one transaction it expands
 * '*' into per-agent rows, rewrites the given agent's rows, then collapses back to '*' any query
 * that every agent now has.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Alnorel.CyraVan.API.DTO;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Data;

internal class AgentQueriesRepository : IAgentQueriesRepository
{
    /// <summary>
    /// Taken once from the injected SqlConnectionInfo; each call builds a fresh connection from it,
    /// so no connection is held between calls.
    /// </summary>
    private readonly string _connectionString;

    public AgentQueriesRepository(SqlConnectionInfo connectionInfo)
    {
        _connectionString = connectionInfo.ConnectionString;
    }

    public async Task DeleteAsync(Guid id)
    {


        // The connection is never opened here; Dapper opens a closed connection for each statement
        // and closes it again afterwards.
        using var connection = new SqlConnection(_connectionString);

        // first delete the "pivot" table rows
        var sql1 = "DELETE FROM [dbo].[AgentQueries] WHERE [query_id] = @id";

        // Removing the mapping rows first means no AgentQueries row, including a '*' row for this
        // query, is left naming a query that no longer exists.
        await connection.ExecuteAsync(sql1, new { id });

        // delete the query
        var sql2 = "DELETE FROM [dbo].[Queries] WHERE [query_id] = @id";

        await connection.ExecuteAsync(sql2, new { id });



    }

    public async Task<IEnumerable<Entities.Query>> GetAllAsync()
    {

        using var connection = new SqlConnection(_connectionString);
        // Enabled queries sort first, because DESC puts true before false, then by description and
        // query text; the aliases must match the Query property names for Dapper's mapping.
        var sql = @"
            SELECT [query_id]               as Id
                  ,[enabled]                as Enabled
                  ,[description]            as Description
                  ,[query]                  as QueryCommand
                  ,[measurement]            as Measurement
                  ,[tag_columns_include]    as TagColumnsInclude
                  ,[field_columns_include]  as FieldColumnsInclude
                  ,[time_column]            as TimeColumn
                  ,[interval]               as Interval
                  ,[is_hidden]              as IsHidden
              FROM [dbo].[Queries]
              ORDER BY [enabled] DESC, [description] ASC, [query] ASC";
        var items = await connection.QueryAsync<Entities.Query>(sql);

        return items;
    }

    public async Task<Query> GetAsync(Guid id)
    {
        using var connection = new SqlConnection(_connectionString);

        var sql = @"
            SELECT [query_id]               as Id
                  ,[enabled]                as Enabled
                  ,[description]            as Description
                  ,[query]                  as QueryCommand
                  ,[measurement]            as Measurement
                  ,[tag_columns_include]    as TagColumnsInclude
                  ,[field_columns_include]  as FieldColumnsInclude
                  ,[time_column]            as TimeColumn
                  ,[interval]               as Interval
                  ,[is_hidden]              as IsHidden
              FROM [dbo].[Queries]
              WHERE [query_id] = @id";
        // Returns default, which is null for a class, when no row has this id, rather than
        // throwing.
        var item = await connection.QueryFirstOrDefaultAsync<Entities.Query>(sql, new { id });

        return item;
    }

    public async Task<IEnumerable<Query>> GetByAgentAsync(string agentName)
    {
        using var connection = new SqlConnection(_connectionString);

        #region MyRegion

        // A mapping row matches when it holds this agent's id as text or holds '*', so a globally
        // assigned query is returned for every agent; if no ServerAgents row has this name the
        // result is empty even for '*' queries, since the filter is on sa.[name].
        var sql = @"
            SELECT q.[query_id] as Id
                  ,q.[enabled] as Enabled
                  ,q.[description] as Description
                  ,q.[query] as QueryCommand
                  ,q.[measurement] as Measurement
                  ,q.[tag_columns_include] as TagColumnsInclude
                  ,q.[field_columns_include] as FieldColumnsInclude
                  ,q.[time_column] as TimeColumn
                  ,q.[interval] as Interval
                  ,q.[is_hidden] as IsHidden
              FROM [dbo].[Queries] q
              JOIN [dbo].[AgentQueries] aq ON q.[query_id] = aq.[query_id]
              JOIN [dbo].[ServerAgents] sa ON aq.[server_agent_id] = CAST(sa.[server_agent_id] as varchar(36))  OR aq.[server_agent_id] = '*'
              WHERE sa.[name] = @agentName 
              ORDER BY q.[enabled] DESC, q.[description] ASC, q.[query] ASC";
        #endregion

        var items = await connection.QueryAsync<Query>(sql, new { agentName });
        return items;
    }

    public async Task InsertAsync(Entities.Query entity)
    {

        try
        {
            using var connection = new SqlConnection(_connectionString);

            // The id is generated by NEWID() on the server and returned by the final SELECT;
            // is_hidden is not in the column list, so the new row's value for it comes from the
            // table rather than from the entity.
            var sql = @"
            DECLARE @new_id as UNIQUEIDENTIFIER = NEWID();
            INSERT INTO [dbo].[Queries]
                       ([query_id]
                       ,[enabled]
                       ,[description]
                       ,[query]
                       ,[measurement]
                       ,[tag_columns_include]
                       ,[time_column]
                       ,[field_columns_include]
                       ,[interval])
                 VALUES
                       (@new_id
                       ,@Enabled
                       ,@Description
                       ,@QueryCommand
                       ,@Measurement
                       ,@TagColumnsInclude
                       ,@TimeColumn
                       ,@FieldColumnsInclude
                       ,@Interval)
            SELECT @new_id";


            // ExecuteScalarAsync reads the first column of the first result, the new GUID, which
            // is written back so the caller's entity carries its database id.
            var newId = await connection.ExecuteScalarAsync<Guid>(sql, entity);

            entity.Id = newId;

        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task UpdateAsync(Entities.Query entity)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);

            // Matches on entity.Id, so the entity must already carry an id from InsertAsync or a
            // read; with no matching row nothing changes and no error is raised, and is_hidden is
            // left as it is.
            var sql = @"
            UPDATE [dbo].[Queries]
               SET [enabled] =              @Enabled
                  ,[description] =          @Description
                  ,[query] =                @QueryCommand
                  ,[measurement] =          @Measurement
                  ,[tag_columns_include] =  @TagColumnsInclude
                  ,[field_columns_include] =@FieldColumnsInclude
                  ,[time_column] =          @TimeColumn      
                  ,[interval] =             @Interval
            WHERE [query_id] =              @Id";

            // The affected-row count returned by ExecuteAsync is discarded.
            await connection.ExecuteAsync(sql, entity);

        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task SetEnable(Guid queryId, bool enabled)
    {
        using var connection = new SqlConnection(_connectionString);

        // Changes only the enabled flag and leaves the rest of the definition untouched; an
        // unknown id updates zero rows.
        var sql = @"
               UPDATE [dbo].[Queries]
               SET [enabled] = @enabled
               WHERE [query_id] = @queryId";

        await connection.ExecuteAsync(sql, new { queryId, enabled });
    }

    public async Task AssignQueriesToAgentAsync(List<Entities.Query> queries, Guid agentId)
    {
        using var connection = new SqlConnection(_connectionString);
        try
        {
            // Opened explicitly because a transaction can only begin on an open connection; every
            // later statement passes this transaction, since SqlClient rejects a command on a
            // connection with a pending local transaction unless it is enlisted in it.
            await connection.OpenAsync();
            using var transaction = connection.BeginTransaction();

            // global assignment is done through '*' in the pivot table
            // before applying any change we need to transform '*' into individual rows in the pivot table
            var fixGlobalAssignment = @"
                    -- global before saving
                    -- transform * into individual rows
                    INSERT INTO AgentQueries ([query_id], [server_agent_id])
                    SELECT q.query_id, CAST(sa.server_agent_id AS varchar(36))
                    FROM Queries AS q
                    CROSS JOIN ServerAgents AS sa
                    WHERE EXISTS (
	                    SELECT *
	                    FROM AgentQueries 
	                    WHERE server_agent_id = '*'
		                    AND query_id = q.query_id
                    );

                    -- delete all *
                    DELETE FROM AgentQueries WHERE server_agent_id = '*'
                ";

            await connection.ExecuteAsync(fixGlobalAssignment, transaction: transaction);


            // delete any AgentQueries records for the current agent
            var deletePreviousQueries = @"DELETE FROM [dbo].[AgentQueries] WHERE server_agent_id = CAST(@AgentId AS varchar(36))";

            // Clears every mapping of this agent, so the list passed in fully replaces its
            // assignments; an empty list leaves the agent with none.
            await connection.ExecuteAsync(deletePreviousQueries, new { AgentId = agentId}, transaction);

            // insert new assigned queries
            if (queries.Any())
            {

                // One INSERT per query, all inside the same transaction; item.Id must hold the
                // query's database id.
                foreach (var item in queries)
                {
                    var insertNewQueries = @"INSERT INTO [dbo].[AgentQueries] (query_id, server_agent_id) VALUES (@QueryId, @AgentId)";

                    await connection.ExecuteAsync(insertNewQueries, new { QueryId = item.Id, AgentId = agentId }, transaction);
                }
            }

            // now verify if we arrived to a state of "total selection" across all agents for all queries
            // in this case we want to save all this as:
            // - delete for this specific query all rows in pivot table
            // - insert '*' as server_agent_id for this query
            var fixAssignAll = @"

                    -- delete any existing rows with *
                    DELETE 
                    FROM AgentQueries 
                    WHERE server_agent_id = '*'


                    DECLARE @queries TABLE (query_id uniqueidentifier);


                    INSERT INTO AgentQueries ([query_id], [server_agent_id])
                    OUTPUT inserted.query_id INTO @queries
                    SELECT q.query_id, '*'
                    FROM Queries AS q
                    WHERE NOT EXISTS (
	                    -- look for agents that are not in AgentQueries
	                    -- if no rows are returned insert '*'
	                    SELECT *
	                    FROM ServerAgents AS sa
	                    LEFT JOIN AgentQueries AS aq
		                    ON aq.server_agent_id = CAST(sa.server_agent_id AS varchar(36))
		                    AND query_id = q.query_id
	                    WHERE aq.server_agent_id IS NULL
                    );


                    DELETE 
                    FROM AgentQueries 
                    WHERE server_agent_id <> '*'
	                    AND query_id IN (SELECT query_id FROM @queries)

                ";

            await connection.ExecuteAsync(fixAssignAll, transaction: transaction);

            // Commits only after all steps have run; an exception before this point leaves the
            // transaction uncommitted when it is disposed.
            transaction.Commit();

        }
        catch (Exception ex)
        {
            // Earlier steps are rolled back with the uncommitted transaction, so a failure part way
            // leaves the assignments as they were.
            throw new Exception($"Failed to update agent queries", ex);
        }
    }
}
