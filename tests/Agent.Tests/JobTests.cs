/*
 * Tests job synchronisation and job execution, using Hangfire's current storage to check
 * scheduling. SyncJobsTests feeds job lists from CentralPlay to CyraVanSyncJobs.ExecuteAsync. It
 * then reads back Hangfire's recurring jobs and job states, plus the agent's JSON cache, which
 * maps each job id to its Hangfire id. CyraVanJobsTests runs single jobs through
 * CyraVanJobs.ExecuteAsync and checks the log entries and status updates CentralPlay recorded. The
 * sync's unauthorized counter is static, so it is reset by reflection before each sync test.
 */
using System.Reflection;
using System.Text.Json;
using Alnorel.CyraVan.Agent.Jobs;
using Alnorel.CyraVan.API.DTO;
using Hangfire;
using Hangfire.Storage;

namespace Agent.Tests;

public class SyncJobsTests
{
    /// <summary>
    /// The default cron "0 3 * * *" fires daily at 03:00. The parameters run the shell command
    /// true, which exits with 0.
    /// </summary>
    internal static JobDto Recurring(string cron = "0 3 * * *") => new()
    {
        Id = Guid.NewGuid(), Name = "nightly", Enabled = true, JobType = JobTypeEnum.ExecuteCommand, Parameters = "{\"Command\":\"true\"}",
        Schedule = new ScheduleDto { ScheduleType = ScheduleTypeEnum.Recurring, CronExpression = cron }
    };

    /// <summary>
    /// A one-time job carries a start date instead of a cron. Tests pass a future date so Hangfire
    /// holds it in the Scheduled state.
    /// </summary>
    static JobDto OneTime(DateTime start) => new()
    {
        Id = Guid.NewGuid(), Name = "once", Enabled = true, JobType = JobTypeEnum.ExecuteCommand, Parameters = "{\"Command\":\"true\"}",
        Schedule = new ScheduleDto { ScheduleType = ScheduleTypeEnum.OneTime, StartDate = start }
    };

    /// <summary>The 401 count and switch are static, shared by the process; each test starts from zero.</summary>
    static void ResetUnauthorizedCount()
    {
        // The fields are found by name. If either is renamed, GetField returns null and the
        // null-forgiving call throws a NullReferenceException here.
        typeof(CyraVanSyncJobs).GetField("_consecutive401s", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 0);
        typeof(CyraVanSyncJobs).GetField("_disabledDueToUnauthorized", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
    }

    /// <summary>
    /// The cache is read as raw JSON elements, so these tests depend only on the property names
    /// CyraVanJobId and HangfireJobId.
    /// </summary>
    static List<JsonElement> Cache(AgentServices agent) => JsonSerializer.Deserialize<List<JsonElement>>(File.ReadAllText(agent.CacheFile))!;

    static string? HangfireId(AgentServices agent, Guid jobId) =>
        Cache(agent).Single(e => e.GetProperty("CyraVanJobId").GetGuid() == jobId).GetProperty("HangfireJobId").GetString();

    static string State(string hangfireId) => JobStorage.Current.GetConnection().GetJobData(hangfireId).State;

    [Fact]
    public async Task Jobs_are_scheduled_as_recurring_or_one_time_and_cached()
    {
        ResetUnauthorizedCount();
        await using var central = CentralPlay.Start();
        using var agent = new AgentServices(central);
        var recurring = Recurring();
        var once = OneTime(DateTime.UtcNow.AddDays(1));
        var disabled = Recurring();
        disabled.Enabled = false;
        central.Jobs = [recurring, once, disabled];

        await agent.Get<CyraVanSyncJobs>().ExecuteAsync();

        using var connection = JobStorage.Current.GetConnection();
        // An enabled recurring job is registered with its Guid as the Hangfire id and its cron
        // unchanged. The disabled one is neither registered nor cached, which leaves two cache
        // entries.
        Assert.Contains(connection.GetRecurringJobs(), j => j.Id == recurring.Id.ToString() && j.Cron == "0 3 * * *");
        Assert.DoesNotContain(connection.GetRecurringJobs(), j => j.Id == disabled.Id.ToString());
        Assert.Equal(2, Cache(agent).Count);
        string onceId = HangfireId(agent, once.Id)!;
        Assert.Equal("Scheduled", State(onceId));

        // A second sync with the one-time job unchanged keeps the same Hangfire id and state, so
        // unchanged jobs are not rescheduled.
        await agent.Get<CyraVanSyncJobs>().ExecuteAsync();
        Assert.Equal(onceId, HangfireId(agent, once.Id));
        Assert.Equal("Scheduled", State(onceId));
    }

    [Fact]
    public async Task A_changed_one_time_job_is_rescheduled_its_cache_entry_replaced_and_dropped_jobs_pruned()
    {
        ResetUnauthorizedCount();
        await using var central = CentralPlay.Start();
        using var agent = new AgentServices(central);
        var recurring = Recurring();
        var once = OneTime(DateTime.UtcNow.AddDays(1));
        central.Jobs = [recurring, once];
        await agent.Get<CyraVanSyncJobs>().ExecuteAsync();
        string firstId = HangfireId(agent, once.Id)!;

        // One run covers two cases: moving the start date makes the job count as changed, and
        // leaving out the recurring job exercises pruning.
        once.Schedule.StartDate = DateTime.UtcNow.AddDays(2);
        central.Jobs = [once];
        await agent.Get<CyraVanSyncJobs>().ExecuteAsync();

        string secondId = HangfireId(agent, once.Id)!;
        Assert.NotEqual(firstId, secondId);
        // The old Hangfire job ends Deleted rather than staying scheduled, and the cache holds a
        // single entry for the job.
        Assert.Equal("Deleted", State(firstId));
        Assert.Equal("Scheduled", State(secondId));
        Assert.Single(Cache(agent));
        Assert.DoesNotContain(JobStorage.Current.GetConnection().GetRecurringJobs(), j => j.Id == recurring.Id.ToString());

        // An empty job list from CentralPlay still removes the remaining one-time job.
        central.Jobs = [];
        await agent.Get<CyraVanSyncJobs>().ExecuteAsync();
        Assert.Equal("Deleted", State(secondId));
    }

    [Fact]
    public async Task Ten_401s_in_a_row_switch_the_sync_off()
    {
        ResetUnauthorizedCount();
        await using var central = CentralPlay.Start();
        using var agent = new AgentServices(central);
        // Every job-list request is answered with 401 until the status is set back.
        central.JobsStatus = 401;
        // The sync's recurring job is registered under this id so that switching off can be
        // observed as its removal.
        RecurringJob.AddOrUpdate<CyraVanSyncJobs>("alnorel.cyravan.sync", x => x.ExecuteAsync(), Cron.Minutely);
        using var connection = JobStorage.Current.GetConnection();
        // The finally block resets the static state, so a failed assertion cannot leave the sync
        // switched off for later tests in the process.
        try
        {
            // After nine failures the job is still registered and the tenth removes it, so the
            // threshold is ten consecutive 401s.
            for (int i = 0; i < 9; i++) await agent.Get<CyraVanSyncJobs>().ExecuteAsync();
            Assert.Contains(connection.GetRecurringJobs(), j => j.Id == "alnorel.cyravan.sync");

            await agent.Get<CyraVanSyncJobs>().ExecuteAsync();
            Assert.DoesNotContain(connection.GetRecurringJobs(), j => j.Id == "alnorel.cyravan.sync");

            central.JobsStatus = 200;
            await agent.Get<CyraVanSyncJobs>().ExecuteAsync();
            // Once switched off, the sync makes no request even with status 200 back: CentralPlay
            // counted only the ten failed calls.
            Assert.Equal(10, central.JobListCalls);
        }
        finally { ResetUnauthorizedCount(); }
    }
}

public class CyraVanJobsTests
{
    static JobDto Job(JobTypeEnum type, string parameters, params JobServerDto[] servers) =>
        new() { Id = Guid.NewGuid(), Name = "job", Enabled = true, JobType = type, Parameters = parameters, Servers = servers };

    [Fact]
    public async Task ExecuteCommand_runs_the_command_and_reports_the_outcome()
    {
        await using var central = CentralPlay.Start();
        using var agent = new AgentServices(central);
        var job = Job(JobTypeEnum.ExecuteCommand, JsonSerializer.Serialize(new { Command = "echo hello-from-job" }));

        await agent.Get<CyraVanJobs>().ExecuteAsync(job);

        var logs = central.Logs.ToList();
        // The command's single output line becomes a LogInfo between Started and Completed, all
        // under one execution id. The job updates carry only Started and Completed.
        Assert.Equal([JobStatusEnum.Started, JobStatusEnum.LogInfo, JobStatusEnum.Completed], logs.Select(l => l.Status));
        Assert.Equal("hello-from-job", logs[1].Message);
        Assert.Single(logs.Select(l => l.ExecutionId).Distinct());
        Assert.Equal([JobStatusEnum.Started, JobStatusEnum.Completed], central.JobUpdates.Select(j => j.Status));
    }

    [Fact]
    public async Task A_failing_command_is_reported_as_an_error()
    {
        await using var central = CentralPlay.Start();
        using var agent = new AgentServices(central);

        // The stderr line is logged as LogError. The exit code 3 adds its own LogError, and the
        // job ends in Error.
        await agent.Get<CyraVanJobs>().ExecuteAsync(Job(JobTypeEnum.ExecuteCommand, "{\"Command\":\"echo broken >&2; exit 3\"}"));

        Assert.Contains(central.Logs, l => l.Status == JobStatusEnum.LogError && l.Message == "broken");
        Assert.Contains(central.Logs, l => l.Status == JobStatusEnum.LogError && l.Message == "Command exited with code 3");
        Assert.Equal(JobStatusEnum.Error, central.JobUpdates.Last().Status);
    }

    [Fact]
    public async Task ExecuteQuery_reports_each_server_and_its_connection_error()
    {
        await using var central = CentralPlay.Start();
        using var agent = new AgentServices(central);
        // Connect Timeout is in seconds, so the failing attempt to loopback port 1 is cut short
        // after about three.
        var server = new JobServerDto { Id = Guid.NewGuid(), Name = "sql1", ConnectionString = "Data Source=127.0.0.1,1;User ID=u;Password=p;Connect Timeout=3" };

        await agent.Get<CyraVanJobs>().ExecuteAsync(Job(JobTypeEnum.ExecuteQuery, "{\"Query\":\"SELECT 1\"}", server));

        // Server work opens with ServerStarted. The connection failure becomes a LogError, and the
        // job then ends in Error.
        Assert.Equal([JobStatusEnum.Started, JobStatusEnum.ServerStarted, JobStatusEnum.LogError, JobStatusEnum.Error], central.Logs.Select(l => l.Status));
        // The server-level entries, the second and third, carry the server name sql1.
        Assert.All(central.Logs.Skip(1).Take(2), l => Assert.Equal("sql1", l.ServerName));
        Assert.Equal(JobStatusEnum.Error, central.JobUpdates.Last().Status);
    }
}
