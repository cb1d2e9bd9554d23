/*
 * Stores and reads job log rows in the dbo.JobLogs SQL Server table through Dapper, opening and
 * disposing a new SqlConnection inside each call so nothing is shared between calls. The paged and
 * counting methods turn cancellation into an empty result or zero instead of an exception, while
 * other SQL errors are logged and rethrown. Execution summaries are computed in SQL by grouping
 * rows per execution.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Models;
using Alnorel.CyraVan.Core.Util;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Data;

    /// <summary>
    /// DeleteAsync, GetAllAsync, GetAsync and UpdateAsync throw NotSupportedException, so only
    /// InsertAsync and the query methods reach the database.
    /// </summary>
    internal class JobLogsRepository : IJobLogsRepository
    {
        private readonly string _connectionString;
        /// <summary>
        /// May be null; every log call goes through ?. and then logs nothing.
        /// </summary>
        private readonly ILogger<JobLogsRepository>? _logger;

        public JobLogsRepository(SqlConnectionInfo connectionInfo, ILogger<JobLogsRepository>? logger)
        {
            _connectionString = connectionInfo.ConnectionString;
            _logger = logger;
        }

        public Task DeleteAsync(int id)
        {
            throw new NotSupportedException();
        }

        public Task<IEnumerable<JobLog>> GetAllAsync()
        {
            throw new NotSupportedException();
        }

        public Task<JobLog> GetAsync(int id)
        {
            throw new NotSupportedException();
        }

        public async Task InsertAsync(JobLog log)
        {
            // Dapper binds each @ parameter to the JobLog property of the same name; the id column
            // is not listed, so the table supplies its value.
            var sql = @"
INSERT INTO [dbo].[JobLogs]
           ([job_id]
           ,[job_name]
           ,[job_status]
           ,[date]
           ,[message]
           ,[agent_name]
           ,[server_name]
           ,[execution_id])
     VALUES
           (@JobId
           ,@JobName
           ,@JobStatus
           ,@Date
           ,@Message
           ,@AgentName
           ,@ServerName
           ,@ExecutionId)";

            // Dapper opens the closed connection for the command, and the using declaration
            // disposes it when the method ends.
            using var connection = new SqlConnection(_connectionString);
            await connection.ExecuteAsync(sql, log);
        }

        public async Task<IEnumerable<JobLog>> GetLogsByJobIdAsync(Guid jobId)
        {
            // No ORDER BY, paging or cancellation token: every row of the job comes back in
            // whatever order the server returns.
            var sql = @"
SELECT 
     [id]           as Id
    ,[job_id]       as JobId
    ,[job_name]     as JobName
    ,[job_status]   as JobStatus
    ,[date]         as Date
    ,[message]      as Message
    ,[agent_name]   as AgentName
    ,[server_name]  as ServerName
    ,[execution_id] as ExecutionId
  FROM [dbo].[JobLogs]
  WHERE [job_id] = @jobId";

            using var connection = new SqlConnection(_connectionString);
            // Dapper's default buffering reads every row before the using declaration disposes the
            // connection.
            return await connection.QueryAsync<JobLog>(sql, new { jobId });
        }

        public Task UpdateAsync(JobLog log)
        {
            throw new NotSupportedException();
        }

        public async Task<IEnumerable<JobLog>> GetLogsByJobIdAsync(Guid jobId, int startIndex, int count, CancellationToken cancellationToken)
        {
            // An already cancelled token returns an empty sequence without touching the database.
            if (cancellationToken.IsCancellationRequested)
                return Enumerable.Empty<JobLog>();

            // Newest first; OFFSET skips startIndex rows, so page 3 with a page size of 20 uses
            // startIndex 40.
            var sql = @"
SELECT
     [id]           as Id
    ,[job_id]       as JobId
    ,[job_name]     as JobName
    ,[job_status]   as JobStatus
    ,[date]         as Date
    ,[message]      as Message
    ,[agent_name]   as AgentName
    ,[server_name]  as ServerName
    ,[execution_id] as ExecutionId
  FROM [dbo].[JobLogs]
    WHERE [job_id] = @jobId
  ORDER BY Date DESC
  OFFSET @startIndex ROWS FETCH NEXT @count ROWS ONLY";

            // A count of zero or less becomes 1 because FETCH NEXT requires at least one row, so
            // count 0 fetches one row; startIndex is passed unchanged.
            var cmd = new CommandDefinition(sql, new { jobId, startIndex, count = count <= 0 ? 1 : count }, cancellationToken: cancellationToken);

            try
            {
                using var connection = new SqlConnection(_connectionString);
                return await connection.QueryAsync<JobLog>(cmd);
            }
            catch (OperationCanceledException)
            {
                // Cancellation surfacing as an exception also gives an empty result, so callers
                // cannot tell a cancelled page from a job with no logs.
                return Enumerable.Empty<JobLog>();
            }
            catch (SqlException ex) when (ex.IsCancellation(cancellationToken))
            {
                // A SqlException that IsCancellation ties to this token is logged at debug level
                // only and treated as cancellation.
                _logger?.LogDebug(ex, "GetLogsByJobIdAsync cancelled");
                return Enumerable.Empty<JobLog>();
            }
            catch (SqlException ex)
            {
                // Other SQL failures are logged as errors and rethrown with their original stack
                // trace.
                _logger?.LogError(ex, "Error on GetLogsByJobIdAsync");
                throw;
            }
        }

        /// <summary>
        /// Total log rows for the job, the set that GetLogsByJobIdAsync pages through; cancellation
        /// at any point yields 0.
        /// </summary>
        public async Task<long> CountAsync(Guid jobId, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return 0L;

            var sql = @"
SELECT Count(*)
  FROM [dbo].[JobLogs]
  WHERE [job_id] = @jobId";

            var cmd = new CommandDefinition(sql, new { jobId }, cancellationToken: cancellationToken);

            try
            {
                using var connection = new SqlConnection(_connectionString);
                return await connection.ExecuteScalarAsync<long>(cmd);
            }
            catch (OperationCanceledException)
            {
                return 0L;
            }
            catch (SqlException ex) when (ex.IsCancellation(cancellationToken))
            {
                _logger?.LogDebug(ex, "CountAsync cancelled");
                return 0L;
            }
            catch (SqlException ex)
            {
                _logger?.LogError(ex, "Error on CountAsync");
                throw;
            }
        }

        /// <summary>
        /// Counts executions, not rows: COUNT(DISTINCT execution_id) skips NULLs, so rows with
        /// execution ids A, A, B and NULL give 2.
        /// </summary>
        public async Task<long> CountExecutionAsync(Guid jobId, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return 0L;

            var sql = @"
SELECT count(distinct execution_id)
  FROM JobLogs
  WHERE [job_id] = @jobId";

            var cmd = new CommandDefinition(sql, new { jobId }, cancellationToken: cancellationToken);

            try
            {
                using var connection = new SqlConnection(_connectionString);
                return await connection.ExecuteScalarAsync<long>(cmd);
            }
            catch (OperationCanceledException)
            {
                return 0L;
            }
            catch (SqlException ex) when (ex.IsCancellation(cancellationToken))
            {
                _logger?.LogDebug(ex, "CountExecutionAsync cancelled");
                return 0L;
            }
            catch (SqlException ex)
            {
                _logger?.LogError(ex, "Error on CountExecutionAsync");
                throw;
            }
        }

        /// <summary>
        /// Uses the same count clamping and cancellation handling as the paged GetLogsByJobIdAsync.
        /// </summary>
        public async Task<IEnumerable<JobLogModel>> GetExecutionLogsByJobIdAsync(Guid jobId, int startIndex, int count, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return Enumerable.Empty<JobLogModel>();
        
            // One row per job, name, agent, server and execution group. StartDate is the earliest
            // 'Started' date and EndDate the latest date of any other status: Started 10:00,
            // LogInfo 10:01, Completed 10:05 give 10:00 to 10:05 with HasInfo and IsCompleted 1.
            // HasError checks every row of the job and execution, ignoring agent and server.
            // Without a 'Started' row StartDate is NULL, and descending order puts such groups
            // last.
            var sql = @"
 SELECT 
    JobId = job_id,
    JobName = job_name,
    AgentName = agent_name,
    ServerName = server_name,
    ExecutionId = execution_id,
    StartDate = CAST(MIN(CASE job_status WHEN 'Started' THEN [date] END) AS datetime),
    EndDate = CAST(MAX(CASE WHEN job_status <> 'Started' THEN [date] END) AS datetime),
    HasError = CASE WHEN EXISTS (
        SELECT 1
        FROM [dbo].[JobLogs] AS sub
        WHERE sub.[job_id] = JL.job_id
            AND sub.[execution_id] = JL.execution_id
            AND sub.[job_status] = 'Error'
    ) THEN 1 ELSE 0 END,
    HasInfo = CAST(CASE WHEN SUM(CASE job_status WHEN 'LogInfo' THEN 1 ELSE 0 END) > 0 THEN 1 ELSE 0 END AS bit),
    IsCompleted = CAST(CASE WHEN SUM(CASE job_status WHEN 'Completed' THEN 1 ELSE 0 END) > 0 THEN 1 ELSE 0 END AS bit)
FROM JobLogs AS JL
  WHERE [job_id] = @jobId
  GROUP BY job_id, job_name, agent_name, server_name, execution_id
  ORDER BY StartDate DESC
  OFFSET @startIndex ROWS FETCH NEXT @count ROWS ONLY";

            var cmd = new CommandDefinition(sql, new { jobId, startIndex, count = count <= 0 ? 1 : count }, cancellationToken: cancellationToken);
        
            try
            {
                using var connection = new SqlConnection(_connectionString);
                return await connection.QueryAsync<JobLogModel>(cmd);
            }
            catch (OperationCanceledException)
            {
                return Enumerable.Empty<JobLogModel>();
            }
            catch (SqlException ex) when (ex.IsCancellation(cancellationToken))
            {
                _logger?.LogDebug(ex, "GetExecutionLogsByJobIdAsync cancelled");
                return Enumerable.Empty<JobLogModel>();
            }
            catch (SqlException ex)
            {
                _logger?.LogError(ex, "Error on GetExecutionLogsByJobIdAsync");
                throw;
            }
        }

        /// <summary>
        /// Matches rows whose execution_id or job_id equals the argument, oldest first, so passing
        /// a job id returns that job's whole log; no paging or cancellation applies.
        /// </summary>
        public async Task<IEnumerable<JobLog>> GetLogsByExecutionIdAsync(Guid executionId)
        {
            var sql = @"
SELECT 
     [id]           as Id
    ,[job_id]       as JobId
    ,[job_name]     as JobName
    ,[job_status]   as JobStatus
    ,[date]         as Date
    ,[message]      as Message
    ,[agent_name]   as AgentName
    ,[server_name]  as ServerName
    ,[execution_id] as ExecutionId
  FROM [dbo].[JobLogs]
  WHERE [execution_id] = @executionId
    OR [job_id] = @executionId
ORDER BY [date]";

            using var connection = new SqlConnection(_connectionString);
            return await connection.QueryAsync<JobLog>(sql, new { executionId });
        }
    }
