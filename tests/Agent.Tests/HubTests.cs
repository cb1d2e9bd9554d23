/*
 * Drives the agent's hub command handling end to end. ConnectedAgent builds one CentralPlay
 * instance and an agent with a fixed key, seeds one server, and starts BackgroundCommandService.
 * Each test then sends command objects through CentralPlay.SendAsync and reads fields from the
 * JsonElement it returns, sometimes also checking side effects on the agent. xUnit shares the
 * fixture across the class, so every test uses the same agent, log directory, cache file and key
 * provider. A rotated key or a synced job therefore stays in place for the tests after it.
 */
using System.IO.Compression;
using System.Text.Json;
using Alnorel.CyraVan.Agent.Jobs;
using Alnorel.CyraVan.Agent.Services;
using Alnorel.CyraVan.API.DTO;
using ConfigWizard.Core.Model;
using Hangfire;
using Hangfire.Storage;

namespace Agent.Tests;

/// <summary>The agent's hub connection (BackgroundCommandService) to a hub played by the test.</summary>
public sealed class ConnectedAgent : IAsyncLifetime
{
    /// <summary>
    /// CentralPlay is created in the property initializer, so it exists before InitializeAsync
    /// builds the agent against it.
    /// </summary>
    public CentralPlay Central { get; } = CentralPlay.Start();
    public AgentServices Agent { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The fixed key "qmk_old_key" is the one RotateKey expects as current and the one
        // Default_Ping expects in the hub query string.
        Agent = new AgentServices(Central, apiKey: "qmk_old_key");
        // The only seeded server, sql1, points at port 1 on loopback. The query-plan,
        // running-query and check-instance tests expect a connection there to fail.
        Central.Servers = [new() { Name = "sql1", ConnectionString = "Data Source=127.0.0.1,1;User ID=u;Password=p" }];
        await Agent.Get<BackgroundCommandService>().StartAsync(default);
    }

    public async Task DisposeAsync()
    {
        // Teardown reverses setup: the command service stops first, then the agent is disposed,
        // then CentralPlay.
        await Agent.Get<BackgroundCommandService>().StopAsync(default);
        Agent.Dispose();
        await Central.DisposeAsync();
    }
}

public class HubTests(ConnectedAgent connected) : IClassFixture<ConnectedAgent>
{
    readonly CentralPlay _hub = connected.Central;
    readonly AgentServices _agent = connected.Agent;

    [Fact]
    public async Task Default_Ping_and_an_unknown_command()
    {
        Assert.True((await _hub.SendAsync(new { Command = "DefaultCommand" })).GetProperty("success").GetBoolean());
        Assert.True((await _hub.SendAsync(new { Command = "Ping" })).GetProperty("ping").GetBoolean());
        var unknown = await _hub.SendAsync(new { Command = "Reboot" });
        Assert.False(unknown.GetProperty("success").GetBoolean());
        Assert.Equal("Unknown command 'Reboot'", unknown.GetProperty("errorMessage").GetString());
        // CentralPlay records the query string of the agent's hub connection, which carries the
        // key and the agent name agent1.
        Assert.Contains("?key=qmk_old_key&name=agent1", _hub.HubQueries);
    }

    [Fact]
    public async Task GetAgentStatus_reports_the_agent()
    {
        var details = (await _hub.SendAsync(new { Command = "GetAgentStatus" })).GetProperty("agentDetails");
        Assert.Equal(_agent.Organization, details.GetProperty("organization").GetString());
        Assert.False(details.GetProperty("isApiOnlyMode").GetBoolean());
    }

    [Fact]
    public async Task StartTelegraf_and_StopTelegraf()
    {
        _hub.Config = TelegrafTests.Config;
        Assert.True((await _hub.SendAsync(new { Command = "StartTelegraf" })).GetProperty("success").GetBoolean());
        Assert.True(_agent.Get<AgentService>().GetTelegrafStatus());
        var stop = await _hub.SendAsync(new { Command = "StopTelegraf" });
        // A successful stop still puts its message in errorMessage. AgentService's status then
        // confirms the process state.
        Assert.Equal("Telegraf stopped.", stop.GetProperty("errorMessage").GetString());
        Assert.False(_agent.Get<AgentService>().GetTelegrafStatus());
    }

    [Fact]
    public async Task GetQueryPlan_for_an_unknown_and_an_unreachable_server()
    {
        var invalid = await _hub.SendAsync(new { Command = "GetQueryPlan", ServerName = "nope", QueryHash = "0x01" });
        // An unknown server name is answered inside queryPlanXML rather than as an error. The
        // known sql1 gets as far as a connection attempt and fails with a message.
        Assert.Equal("Invalid Server", invalid.GetProperty("queryPlanXML").GetString());
        var unreachable = await _hub.SendAsync(new { Command = "GetQueryPlan", ServerName = "sql1", QueryHash = "0x01", DatabaseName = "db" });
        Assert.False(unreachable.GetProperty("success").GetBoolean());
        Assert.NotEmpty(unreachable.GetProperty("errorMessage").GetString()!);
    }

    [Fact]
    public async Task GetRunningQueries_for_an_unreachable_and_an_unmonitored_instance()
    {
        // The lookup ignores case, since "SQL1" finds sql1. The error is prefixed with the
        // configured name in brackets, and a name outside the server list gets a fixed refusal.
        var unreachable = await _hub.SendAsync(new { Command = "GetRunningQueries", Instance = "SQL1" });
        Assert.False(unreachable.GetProperty("success").GetBoolean());
        Assert.StartsWith("[sql1] ", unreachable.GetProperty("errorMessage").GetString());
        var other = await _hub.SendAsync(new { Command = "GetRunningQueries", Instance = "host:other" });
        Assert.Equal("Instance 'host:other' is not monitored by this agent.", other.GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task CheckInstance_returns_the_failed_connection()
    {
        var result = await _hub.SendAsync(new { Command = "CheckInstance", serverDto = _hub.Servers[0] });
        // The command itself reports success while the connection it checked failed; that failure
        // sits inside instanceConnection.
        Assert.True(result.GetProperty("success").GetBoolean());
        var connection = result.GetProperty("instanceConnection");
        Assert.False(connection.GetProperty("checkConnection").GetBoolean());
        Assert.NotEmpty(connection.GetProperty("errorMessage").GetString()!);
    }

    [Fact]
    public async Task GetLogs_by_filter()
    {
        // The prefix joins organization and agent name. It plants files the filters should return
        // and one, with a trailing 2, that they should not.
        string prefix = $"{_agent.Organization}_{_agent.AgentName}";
        File.WriteAllText(Path.Combine(_agent.LogsDir, "PostSetup.log"), "post setup log");
        File.WriteAllText(Path.Combine(_agent.LogsDir, "ConfigWizard.log"), "wizard log");
        File.WriteAllText(Path.Combine(_agent.LogsDir, $"telegraf_{prefix}.log"), "t");
        File.WriteAllText(Path.Combine(_agent.LogsDir, $"telegraf_{prefix}2.log"), "other agent");
        File.WriteAllText(Path.Combine(_agent.LogsDir, $"xesmarttarget_{prefix}.1.log"), "x");
        File.WriteAllText(Path.Combine(_agent.LogsDir, $"{_agent.Organization}-{_agent.AgentName}-log-20260101.txt"), "agent");

        // The logs property is base64. For postsetup and configwizard it decodes to the raw file
        // text, and for the other filters to a zip archive.
        async Task<byte[]> Logs(string? filter) => (await _hub.SendAsync(new { Command = "GetLogs", Filter = filter })).GetProperty("logs").GetBytesFromBase64();
        string[] Entries(byte[] zip) => new ZipArchive(new MemoryStream(zip)).Entries.Select(e => e.Name).ToArray();

        Assert.Equal("post setup log", System.Text.Encoding.UTF8.GetString(await Logs("postsetup")));
        Assert.Equal("wizard log", System.Text.Encoding.UTF8.GetString(await Logs("configwizard")));
        // The file with the trailing 2 shares the prefix but is left out, so the telegraf filter
        // needs the exact agent name.
        Assert.Equal([$"telegraf_{prefix}.log"], Entries(await Logs("telegraf")));
        Assert.Equal([$"xesmarttarget_{prefix}.1.log"], Entries(await Logs("xesmarttarget")));
        // A null filter returns only the organization-agent log, not the telegraf or xesmarttarget
        // files beside it.
        Assert.Equal([$"{_agent.Organization}-{_agent.AgentName}-log-20260101.txt"], Entries(await Logs(null)));
    }

    [Fact]
    public async Task TriggerJob_runs_a_cached_recurring_job_and_refuses_an_unknown_one()
    {
        // No sync has run on this agent yet, so there is no cache file to look the job up in.
        var missing = await _hub.SendAsync(new { Command = "TriggerJob", JobId = Guid.NewGuid() });
        Assert.StartsWith("Cache file not found", missing.GetProperty("errorMessage").GetString());

        var job = SyncJobsTests.Recurring();
        _hub.Jobs = [job];
        // The sync fetches the job from CentralPlay, registers it with Hangfire and writes the
        // cache that TriggerJob reads.
        await _agent.Get<CyraVanSyncJobs>().ExecuteAsync();

        Assert.Equal("Missing Job in cache", (await _hub.SendAsync(new { Command = "TriggerJob", JobId = Guid.NewGuid() })).GetProperty("errorMessage").GetString());
        Assert.True((await _hub.SendAsync(new { Command = "TriggerJob", JobId = job.Id })).GetProperty("success").GetBoolean());
        using var connection = JobStorage.Current.GetConnection();
        // A triggered recurring job gets a LastJobId in Hangfire storage, which shows it was
        // started.
        Assert.NotNull(connection.GetRecurringJobs().Single(j => j.Id == job.Id.ToString()).LastJobId);
    }

    [Fact]
    public async Task RotateKey_stores_the_new_key_and_rotates_the_provider()
    {
        var provider = _agent.Get<IApiKeyProvider>();
        // "qmk_zzz" is not a prefix of the current key, so the rotation is refused with
        // prefix_mismatch and the provider keeps the old key.
        var mismatch = await _hub.SendAsync(new { Command = "RotateKey", CurrentKeyPrefix = "qmk_zzz", NewSpareKey = "qmk_new_key" });
        Assert.Equal("prefix_mismatch", mismatch.GetProperty("errorMessage").GetString());
        Assert.Equal("qmk_old_key", provider.CurrentKey);

        Assert.True((await _hub.SendAsync(new { Command = "RotateKey", CurrentKeyPrefix = "qmk_old", NewSpareKey = "qmk_new_key" })).GetProperty("success").GetBoolean());
        Assert.Equal("qmk_new_key", provider.CurrentKey);
        // The new key is stored under two credential targets: the organization's own and the one
        // from GetXeSmartTargetCredString.
        Assert.Equal((_agent.Organization, "qmk_new_key"), LinuxCredentialManager.GetCredentials("CyraVan_" + _agent.Organization));
        Assert.Equal((_agent.Organization, "qmk_new_key"), LinuxCredentialManager.GetCredentials(_agent.Get<AgentService>().GetXeSmartTargetCredString()));

        // Sending the same rotation again is recognised and answered with already_applied instead
        // of being repeated.
        Assert.Equal("already_applied", (await _hub.SendAsync(new { Command = "RotateKey", CurrentKeyPrefix = "qmk_old", NewSpareKey = "qmk_new_key" })).GetProperty("errorMessage").GetString());
    }
}
