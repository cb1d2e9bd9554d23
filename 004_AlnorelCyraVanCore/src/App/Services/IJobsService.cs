using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Alnorel.CyraVan.Core.App.Models;
using Alnorel.CyraVan.Core.Compliance;
using Alnorel.CyraVan.Core.App.Entities;
using CronExpressionDescriptor;
using System.Net.Http;

namespace Alnorel.CyraVan.Core.App.Services;

/// <summary>
/// Job definitions, their target servers, and execution logs.
/// </summary>
public interface IJobsService
{
    Task<IEnumerable<Job>> GetJobsAsync();
    Task<IEnumerable<JobServers>> GetJobsByAgentAsync(string agentName);
    /// <summary>
    /// Target servers of one job as seen by a given agent.
    /// </summary>
    Task<IEnumerable<string>> GetTargetServerNamesAsync(Guid jobId, string agentName);
    Task<Job?> GetJobAsync(Guid jobId);
    Task InsertJobAsync(Job job);
    /// <summary>
    /// Bulk insert of several jobs.
    /// </summary>
    Task InsertJobsAsync(IEnumerable<Job> jobs);
    Task UpdateJobAsync(Job job);
    Task DeleteJobAsync(Guid jobId);
    /// <summary>
    /// Appends one log entry to a job's history.
    /// </summary>
    Task WriteLogAsync(JobLog log);
    Task<long> CountLogsAsync(Guid jobId, CancellationToken cancellationToken);
    Task<IEnumerable<JobLog>> GetLogsAsync(Guid jobId, int startIndex, int count, CancellationToken cancellationToken);
    /// <summary>
    /// Retrieves all job logs (no pagination) — intended for export uses where the caller needs the full history.
    /// </summary>
    Task<IEnumerable<JobLog>> GetLogsAsync(Guid jobId);
    /// <summary>
    /// Retrieves all SignalR messages (log content) emitted during a specific job execution, across every server.
    /// </summary>
    Task<IEnumerable<JobLog>> GetLogsByExecutionIdAsync(Guid executionId);
    /// <summary>
    /// Counts the number of distinct job executions (GUIDs in Message) for the specified job.
    /// </summary>
    Task<long> CountExecutionLogsAsync(Guid jobId, CancellationToken cancellationToken);
    /// <summary>
    /// Retrieves paginated job execution logs, where each row represents a single execution (GUID),
    /// including the timestamp of the execution start.
    /// </summary>
    Task<IEnumerable<JobLogModel>> GetExecutionLogsAsync(Guid jobId, int startIndex, int count, CancellationToken cancellationToken);
    /// <summary>
    /// Closes issues after an agent runs the given job.
    /// </summary>
    Task AgentAutoCloseIssueAsync(Guid jobId);
}
