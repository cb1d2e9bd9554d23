/*
 * Stores and reads scheduled jobs in SQL Server through Dapper, with each job row tied to one
 * schedule row and given a status taken from its latest run logs. Each public method opens and
 * disposes its own connection, built from the connection string captured at construction. Inserts
 * and updates change the schedule row and the job row inside one transaction. Both reads share one
 * query that computes the status flags and splits every result row into a Job and its Schedule.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Data
{
    internal class JobsRepository : IJobsRepository
    {
        private readonly string _connectionString;
        /// <summary>
        /// For each job and agent, executions from agent-level logs (server_name NULL) are ranked
        /// by start date, meaning the 'Started' entry or else the earliest log, then by first log
        /// id. Only the newest execution is kept, and only for agents listed in ServerAgents; its
        /// per-server logs are then folded in. HasError is set when the agent or any server logged
        /// an error. HasPartialError is set when one server errored and another reached
        /// ServerCompleted without error. NoStatus is set when no such execution exists. Every flag
        /// is 1 or NULL, never 0. The string ends after the last join, so callers can append only a
        /// WHERE clause.
        /// </summary>
        private const string _baseSQL =
               @"WITH logs AS (
    SELECT job_id, 
        MIN(CASE WHEN job_status = 'Error' THEN 'Error' END) AS HasError, 
        MIN(CASE WHEN job_status = 'Completed' THEN 'Completed' END) AS IsCompleted, 
        COALESCE(MIN(CASE WHEN job_status = 'Started' THEN [date] END), MIN([date])) AS startdate,
        MIN(id) AS firstlogid,
        execution_id,
  agent_name
    FROM JobLogs
    WHERE server_name IS NULL
    GROUP BY job_id, execution_id, agent_name
),
rankedlogs AS (
    SELECT *, RN = ROW_NUMBER() OVER (PARTITION BY job_id, agent_name ORDER BY startdate DESC, firstlogid DESC)
    FROM logs
),
latestexecutions AS (
    SELECT rl.*
    FROM rankedlogs AS rl
    INNER JOIN [dbo].[ServerAgents] AS sj
        ON rl.agent_name = sj.name
    WHERE RN = 1
),
serverlogs AS (
    SELECT job_id, execution_id, agent_name, server_name,
        MAX(CASE WHEN job_status = 'Error' THEN 1 ELSE 0 END) AS HasError,
        MAX(CASE WHEN job_status = 'ServerCompleted' THEN 1 ELSE 0 END) AS IsCompleted
    FROM JobLogs
    WHERE server_name IS NOT NULL
    GROUP BY job_id, execution_id, agent_name, server_name
),
latestlogs AS (
    SELECT
       le.job_id
      ,MAX(CASE WHEN le.HasError = 'Error' THEN 1 END) AS HasError
      ,MAX(CASE WHEN le.IsCompleted = 'Completed' THEN 1 END) AS IsCompleted
      ,MAX(CASE WHEN sl.HasError = 1 THEN 1 END) AS HasServerError
      ,MAX(CASE WHEN sl.IsCompleted = 1 AND sl.HasError = 0 THEN 1 END) AS HasServerSuccess
    FROM latestexecutions AS le
    LEFT JOIN serverlogs AS sl
        ON sl.job_id = le.job_id
        AND sl.execution_id = le.execution_id
        AND sl.agent_name = le.agent_name
    GROUP BY le.job_id
)
SELECT j.[job_id]       as Id
      ,j.[name]         as Name
      ,j.[enabled]      as Enabled
      ,j.[jobtype_id]   as JobType
      ,j.[parameters]   as Parameters
      ,j.[issue_id]     as IssueId
      ,j.[server_id]    as ServerId
      ,j.[server_group_id]    as ServerGroupId
      ,j.[server_tag]    as ServerTag
      ,j.[max_concurrent_instances] as MaxConcurrentInstances
      ,j.[retries]      as RetriesNumber
      ,j.[retry_delay_seconds] as RetryDelaySeconds
      ,j.[agent_id]     as AgentId
      ,CASE WHEN ll.HasError = 1 OR ll.HasServerError = 1 THEN 1 END AS HasError
      ,CASE WHEN ll.HasServerError = 1 AND ll.HasServerSuccess = 1 THEN 1 END AS HasPartialError
      ,ll.IsCompleted
      ,CASE WHEN ll.job_id IS NULL THEN 1 END AS NoStatus
      ,s.[schedule_id]  -- usato per fare lo split delle entità in dapper
      ,s.[schedule_id]  as Id
      ,s.[name]         as Name
      ,s.[enabled]      as Enabled
      ,s.[scheduletype_id] as ScheduleType
      ,s.[start_date]   as StartDate
      ,s.[end_date]     as EndDate
      ,s.[cron_expression] as CronExpression
FROM [dbo].[Jobs] j
LEFT JOIN [dbo].[Schedules] s 
    ON j.schedule_id = s.schedule_id
LEFT JOIN latestlogs AS ll 
    ON j.job_id = ll.job_id ";

        /// <summary>
        /// Only the connection string is kept, so no connection stays open between calls.
        /// </summary>
        public JobsRepository(SqlConnectionInfo connectionInfo)
        {
            _connectionString = connectionInfo.ConnectionString;
        }

        public async Task DisableAsync(Guid jobId)
        {
            using (SqlConnection connection = new(_connectionString))
            {
                // The second statement finds the schedule through the job row, so it must run
                // while that job still exists. An unknown jobId updates no rows in either table
                // and raises no error.
                await connection.ExecuteAsync(
                   @"
            UPDATE [dbo].[Jobs] 
            SET Enabled = 0        
            WHERE job_id = @jobId;

            UPDATE [dbo].[Schedules] 
            SET Enabled = 0
            WHERE schedule_id IN (
                SELECT schedule_id 
                FROM [dbo].[Jobs] 
                WHERE job_id = @jobId
            );
            ", new { jobId });
            }
        }
        public async Task DeleteAsync(Guid jobId)
        {
            using (SqlConnection connection = new(_connectionString))
            {
                // After the job is deleted, every schedule no job references is removed, along
                // with every log whose job is gone. This is not limited to the given job, so
                // orphans from any earlier deletion are cleared too.
                await connection.ExecuteAsync(
                   @"
DELETE FROM [dbo].[Jobs] WHERE job_id = @jobId;

DELETE s FROM [dbo].[Schedules] s
WHERE NOT EXISTS(
    SELECT * 
    FROM [dbo].[Jobs] j 
    WHERE  j.schedule_id = s.schedule_id
);

DELETE jl FROM [dbo].[JobLogs] jl
WHERE NOT EXISTS(
    SELECT * 
    FROM [dbo].[Jobs] j 
    WHERE  j.job_id = jl.job_id
);

", new { jobId });
            }
        }

        public async Task<IEnumerable<Job>> GetAllAsync()
        {
            using (SqlConnection connection = new(_connectionString))
            {
                // Dapper starts the Schedule object at the first, unaliased schedule_id column.
                // The aliased copy that follows maps to Schedule.Id, while the columns before the
                // split fill the Job.
                return await connection.QueryAsync<Job, Schedule, Job>(_baseSQL,
                      (job, schedule) =>
                      {
                          job.Schedule = schedule;
                          return job;
                      },
                      splitOn: "schedule_id");
            }
        }

        public async Task<Job?> GetAsync(Guid id)
        {
            using (SqlConnection connection = new(_connectionString))
            {
                // The filter applies to the fully joined row. latestlogs is grouped by job_id, so
                // a matching job yields a single row.
                string sql = _baseSQL + @" WHERE j.[job_id] = @id";

                IEnumerable<Job> jobs =
                    await connection.QueryAsync<Job, Schedule, Job>(sql,
                            (job, schedule) =>
                            {
                                job.Schedule = schedule;
                                return job;
                            },
                            new { id },
                            splitOn: "schedule_id"
                          );
                // Returns null when no job has the given id.
                return jobs.FirstOrDefault();
            }
        }

        public async Task InsertAsync(Job job)
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                // The same transaction has to be handed to every command run on this connection
                // while it is pending, which is why InternalInsertAsync receives both.
                connection.Open();
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    await InternalInsertAsync(job, connection, transaction);
                    // If the insert throws, Commit is never reached, and disposing the uncommitted
                    // transaction rolls back the partial schedule insert.
                    transaction.Commit();
                }
            }
        }

        public async Task InsertAsync(IEnumerable<Job> jobs)
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                connection.Open();
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    // All jobs share one transaction, so a failure on any job undoes every earlier
                    // insert in the batch. However, the earlier Job objects keep the ids already
                    // written onto them.
                    foreach (Job job in jobs)
                    {
                        await InternalInsertAsync(job, connection, transaction);
                    }
                    transaction.Commit();
                }
            }
        }

        private async Task InternalInsertAsync(Job job, SqlConnection connection, SqlTransaction transaction)
        {
            // job.Schedule itself is the parameter object, so its Name, Enabled and other
            // properties bind to the matching @ parameters.
            Guid scheduleId = await connection.ExecuteScalarAsync<Guid>(
             @"
DECLARE @new_id as UNIQUEIDENTIFIER = NEWID();
INSERT INTO [dbo].[Schedules]
           ([schedule_id]
           ,[name]
           ,[enabled]
           ,[scheduletype_id]
           ,[start_date]
           ,[end_date]
           ,[cron_expression])
     VALUES
           (@new_id
           ,@Name
           ,@Enabled
           ,@ScheduleType
           ,@StartDate
           ,@EndDate
           ,@CronExpression)
SELECT @new_id"
                , job.Schedule, transaction);

            // An anonymous object is used so that @ScheduleId takes the key just generated rather
            // than anything on the job, and @Name binds to the job's name instead of the
            // schedule's.
            Guid jobId = await connection.ExecuteScalarAsync<Guid>(
             @"
DECLARE @new_id as UNIQUEIDENTIFIER = NEWID();
INSERT INTO [dbo].[Jobs]
           ([job_id]
           ,[name]
           ,[enabled]
           ,[max_concurrent_instances]
           ,[retries]
           ,[retry_delay_seconds]
           ,[schedule_id]
           ,[jobtype_id]
           ,[agent_id]
           ,[parameters]
           ,[server_id]
           ,[server_group_id]
           ,[issue_id]
           ,[server_tag])
     VALUES
           (@new_id
           ,@Name
           ,@Enabled
           ,@MaxConcurrentInstances
           ,@RetriesNumber   
           ,@RetryDelaySeconds
           ,@ScheduleId
           ,@JobType
           ,@AgentId
           ,@Parameters
           ,@ServerId
           ,@ServerGroupId
           ,@IssueId
           ,@ServerTag)
SELECT @new_id"
        , new
        {
            job.Name,
            job.Enabled,
            job.MaxConcurrentInstances,
            job.RetriesNumber,
            job.RetryDelaySeconds,
            ScheduleId = scheduleId,
            job.JobType,
            job.AgentId,
            job.Parameters,
            job.ServerId,
            job.ServerGroupId,
            job.IssueId,
            job.ServerTag
        }, transaction);

            // The keys are written back before the caller commits, so after a rollback they refer
            // to rows that do not exist.
            job.Schedule.Id = scheduleId;
            job.Id = jobId;
        }
        public async Task UpdateAsync(Job job)
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                connection.Open();
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    // The schedule row is matched by job.Schedule.Id and the job row by job.Id.
                    // The job's schedule_id column is not touched, so the link between the two
                    // stays unchanged.
                    await connection.ExecuteAsync(
                @"
UPDATE [dbo].[Schedules]
   SET [name] = @Name
      ,[enabled] = @Enabled
      ,[scheduletype_id] = @ScheduleType
      ,[start_date] = @StartDate
      ,[end_date] = @EndDate
      ,[cron_expression] = @CronExpression
 WHERE schedule_id = @Id"
                , job.Schedule, transaction);

                    await connection.ExecuteAsync(
                   @"
UPDATE [dbo].[Jobs]
   SET [name] = @Name
      ,[enabled] = @Enabled
      ,[max_concurrent_instances] = @MaxConcurrentInstances
      ,[retries] = @RetriesNumber
      ,[retry_delay_seconds] = @RetryDelaySeconds
      ,[jobtype_id] = @JobType
      ,[agent_id] = @AgentId
      ,[parameters] = @Parameters
      ,[server_id] = @ServerId
      ,[server_group_id] = @ServerGroupId
      ,[server_tag] = @ServerTag
 WHERE job_id = @Id"
                , job, transaction);
                    // Both updates are committed together; if either throws, neither change
                    // persists.
                    transaction.Commit();
                }
            }
        }

        public async Task AgentAutoCloseIssueAsync(Guid jobId)
        {
            using (SqlConnection connection = new(_connectionString))
            {
                // Only an issue that is still open is closed, so an issue closed earlier keeps its
                // original date and notes. A job with no linked issue, or an unknown jobId,
                // updates nothing.
                await connection.ExecuteAsync(
                   @"
            UPDATE [dbo].[Issues]
            SET 
                closed_date_utc = GETDATE(),
                closed_notes = 'AutoFix Job run by CyraVan Agent'
            WHERE 
                [issue_id] = ( SELECT issue_id from [dbo].[Jobs] where job_id = @jobId )
                AND closed_date_utc is NULL"
                 , new { jobId });
            }
        }
    }
}
