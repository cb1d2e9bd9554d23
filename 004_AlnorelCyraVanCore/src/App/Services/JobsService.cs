/*
 * Stores and reads jobs and their logs, and works out which servers each job targets. Most methods
 * pass straight through to the jobs or job-logs repository. The insert and update methods first
 * copy the job's Enabled flag onto its schedule, and clear the cron expression of one-time
 * schedules. GetJobsByAgentAsync and GetTargetServerNamesAsync load the candidate servers, either
 * all of them or one agent's. They filter that list through GetServerByJob, which tries an
 * explicit server id, then a server group with all its descendant groups, then a tag.
 */
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Enums;
using Alnorel.CyraVan.Core.App.Models;

namespace Alnorel.CyraVan.Core.App.Services;

internal class JobsService : IJobsService
{
    private readonly IJobsRepository _jobsRepository;
    private readonly IJobLogsRepository _logsRepository;
    private readonly IServersService _serversService;
    private readonly IServerGroupsRepository _serverGroupsRepository;

    public JobsService(IJobsRepository jobsRepository, IJobLogsRepository logsRepository,
        IServersService serversService, IServerGroupsRepository serverGroupsRepository)
    {
        _jobsRepository = jobsRepository;
        _logsRepository = logsRepository;
        _serversService = serversService;
        _serverGroupsRepository = serverGroupsRepository;
    }

    public Task<IEnumerable<Job>> GetJobsAsync()
    {
        return _jobsRepository.GetAllAsync();
    }

    public async Task<IEnumerable<JobServers>> GetJobsByAgentAsync(string agentName)
    {
        // An empty or whitespace agent name selects every server, otherwise only that agent's
        // servers. The list is loaded once here and reused for every job in the loop below.
        IEnumerable<Server> agentServers =
            string.IsNullOrWhiteSpace(agentName) ? await _serversService.GetServersAsync() :
                await _serversService.GetServersByAgentAsync(agentName);
        List<JobServers> results = new List<JobServers>();
        IEnumerable<Job> jobs = await _jobsRepository.GetAllAsync();
        foreach (var job in jobs)
        {
            // Each job is filtered on its own. A job whose criteria match nothing still appears in
            // the result, with an empty server list.
            IEnumerable<Server> servers = await GetServerByJob(agentServers, job);
            results.Add(new JobServers() { Servers = servers, Job = job });
        }

        return results;
    }

    /// <summary>
    /// Resolves the server names a query job targets (explicit server, server group, server tag).
    /// Returns an empty list when the job cannot be resolved or when no server matches.
    /// </summary>
    public async Task<IEnumerable<string>> GetTargetServerNamesAsync(Guid jobId, string agentName)
    {
        Job? job = await _jobsRepository.GetAsync(jobId);

        // Only ExecuteQuery jobs are resolved. An unknown id and any other job type both return an
        // empty list before any server is loaded.
        if (job == null || job.JobType != JobTypeEnum.ExecuteQuery)
        {
            return Enumerable.Empty<string>();
        }

        IEnumerable<Server> agentServers =
            string.IsNullOrWhiteSpace(agentName)
                ? await _serversService.GetServersAsync()
                : await _serversService.GetServersByAgentAsync(agentName);

        var targetedServers = await GetServerByJob(agentServers, job);

        return targetedServers.Select(server => server.Name).ToList();
    }

    private async Task<IEnumerable<Server>> GetServerByJob(IEnumerable<Server> list, Job job)
    {
        // With no server id, no group id and a blank tag, the job targets every candidate server,
        // so the list comes back unfiltered.
        if (job.ServerId == null && job.ServerGroupId == null && string.IsNullOrWhiteSpace(job.ServerTag))
        {
            return list;
        }

        // Precedence is server id, then group, then tag. A server id equal to Guid.Empty counts as
        // unset and falls through to the group check.
        if (job.ServerId != null && job.ServerId != Guid.Empty)
        {
            return list.Where(x => x.Id == job.ServerId).ToList();
        }

        if (job.ServerGroupId != null && job.ServerGroupId != Guid.Empty)
        {
            var groupFamily = await GetEntireFamilyTree(job.ServerGroupId.Value);
            // Servers with no group never match. The descendants of the job's group count as
            // targets too, so a server in a sub-group is included.
            return list.Where(s => s.GroupId.HasValue && groupFamily.Contains(s.GroupId.Value));
        }

        if (!string.IsNullOrWhiteSpace(job.ServerTag))
        {
            return list.Where(x => x.Tags.Contains(job.ServerTag)).ToList();
        }

        // Reached when an id is set to Guid.Empty and the tag is blank. For example, ServerId =
        // Guid.Empty with a null group id and no tag targets no server at all.
        return Enumerable.Empty<Server>();
    }

    /// <summary>
    /// Walks the group hierarchy in memory, breadth first. The list serves as both the result and
    /// the queue, and index i moves forward while children are appended. Example: B and C have
    /// parent A and D has parent B, so starting at A gives [A, B, C, D]. The Contains check keeps
    /// each id once, so a cycle in the parent links cannot loop forever.
    /// </summary>
    private async Task<List<Guid>> GetEntireFamilyTree(Guid parentId)
    {
        var allGroups = await _serverGroupsRepository.GetAllAsync();
        var list = new List<Guid> { parentId };

        for (int i = 0; i < list.Count; i++)
        {
            var current = list[i];
            foreach (var child in allGroups.Where(g => g.Parent == current).Select(g => g.Id))
            {
                if (!list.Contains(child)) list.Add(child);
            }
        }

        return list;
    }

    public Task<Job?> GetJobAsync(Guid jobId)
    {
        return _jobsRepository.GetAsync(jobId);
    }

    public Task InsertJobAsync(Job job)
    {
        // The schedule's enabled state is always overwritten with the job's own flag, and a
        // one-time schedule never keeps a cron expression. InsertJobsAsync and UpdateJobAsync
        // apply the same normalization before saving.
        job.Schedule.Enabled = job.Enabled;
        if (job.Schedule.ScheduleType == ScheduleTypeEnum.OneTime)
        {
            job.Schedule.CronExpression = null;
        }

        return _jobsRepository.InsertAsync(job);
    }

    public Task InsertJobsAsync(IEnumerable<Job> jobs)
    {
        foreach (var job in jobs)
        {
            job.Schedule.Enabled = job.Enabled;
            if (job.Schedule.ScheduleType == ScheduleTypeEnum.OneTime)
            {
                job.Schedule.CronExpression = null;
            }
        }

        return _jobsRepository.InsertAsync(jobs);
    }

    public Task UpdateJobAsync(Job job)
    {
        job.Schedule.Enabled = job.Enabled;
        if (job.Schedule.ScheduleType == ScheduleTypeEnum.OneTime)
        {
            job.Schedule.CronExpression = null;
        }

        return _jobsRepository.UpdateAsync(job);
    }

    public Task DeleteJobAsync(Guid jobId)
    {
        return _jobsRepository.DeleteAsync(jobId);
    }

    public Task WriteLogAsync(JobLog log)
    {
        return _logsRepository.InsertAsync(log);
    }

    public Task<IEnumerable<JobLog>> GetLogsAsync(Guid jobId)
    {
        return _logsRepository.GetLogsByJobIdAsync(jobId);
    }

    /// <summary>
    /// startIndex and count are handed unchanged to the repository, which does the paging.
    /// </summary>
    public Task<IEnumerable<JobLog>> GetLogsAsync(Guid jobId, int startIndex, int count,
        CancellationToken cancellationToken)
    {
        return _logsRepository.GetLogsByJobIdAsync(jobId, startIndex, count, cancellationToken);
    }

    public Task<long> CountLogsAsync(Guid jobId, CancellationToken cancellationToken)
    {
        return _logsRepository.CountAsync(jobId, cancellationToken);
    }

    public Task<long> CountExecutionLogsAsync(Guid jobId, CancellationToken cancellationToken)
    {
        return _logsRepository.CountExecutionAsync(jobId, cancellationToken);
    }

    public Task<IEnumerable<JobLogModel>> GetExecutionLogsAsync(
        Guid jobId, int startIndex, int count, CancellationToken cancellationToken)
    {
        return _logsRepository.GetExecutionLogsByJobIdAsync(jobId, startIndex, count, cancellationToken);
    }

    public Task<IEnumerable<JobLog>> GetLogsByExecutionIdAsync(Guid executionId)
    {
        return _logsRepository.GetLogsByExecutionIdAsync(executionId);
    }

    public async Task AgentAutoCloseIssueAsync(Guid jobId)
    {
        try
        {
            var job = await GetJobAsync(jobId);
            // The issue is closed only when the job exists, is completed, finished without error
            // and has a non-empty IssueId. In every other case the call does nothing.
            if (job != null && job.IsCompleted && !job.HasError && job.IssueId != Guid.Empty)
            {
                await _jobsRepository.AgentAutoCloseIssueAsync(jobId);
            }
        }
        catch (Exception)
        {
            throw;
        }
    }
}
