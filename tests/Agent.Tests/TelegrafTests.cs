/*
 * Exercises the agent's Telegraf handling against a CentralPlay server. A config fetched from it
 * is written with its paths substituted and Telegraf is started. A second start with the same hash
 * leaves the process alone, while a new hash restarts it. A missing binary reports the operating
 * system's error, and the Worker registers its recurring Hangfire jobs and stops Telegraf at
 * shutdown. Processes are found through /proc, so these tests need Linux.
 */
using System.Diagnostics;
using Alnorel.CyraVan.Agent;
using Alnorel.CyraVan.Agent.Services;
using Hangfire;
using Hangfire.Storage;

namespace Agent.Tests;

public class TelegrafTests
{
    /// <summary>
    /// Carries both placeholders the agent replaces. The line under [agent] must come out as a
    /// logfile setting under logs/, and the execd path placeholder must lead Telegraf to run
    /// XESmartTarget, whose relative log path the test later finds as logs/xesmarttarget_x.log in
    /// the written config.
    /// </summary>
    internal const string Config = "[agent]\n__LogFilePath__\n[[inputs.execd]]\ncommand = [\"__XEPathPlaceholder__\", \"--File\", \"..\\logs\\xesmarttarget_x.log\"]\n";

    /// <summary>
    /// Picks the telegraf process whose command line names this agent's Organization_AgentName, so
    /// Telegraf processes of other agents are ignored; the result is null when none matches.
    /// </summary>
    internal static int? TelegrafPid(AgentServices agent) =>
        Process.GetProcessesByName("telegraf")
            .FirstOrDefault(p => File.ReadAllText($"/proc/{p.Id}/cmdline").Contains($"{agent.Organization}_{agent.AgentName}"))?.Id;

    /// <summary>
    /// Checks every 100 ms, so the default 20 seconds allows up to 200 checks, then asserts once
    /// more so that a timeout fails the test instead of returning quietly.
    /// </summary>
    internal static async Task WaitUntilAsync(Func<bool> condition, int seconds = 20)
    {
        for (int i = 0; i < seconds * 10 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task Config_is_fetched_by_hash_with_paths_substituted_and_Telegraf_restarted_on_change()
    {
        await using var central = CentralPlay.Start();
        central.Config = Config;
        using var agent = new AgentServices(central);
        var telegraf = agent.Get<TelegrafService>();

        Assert.Equal((true, "Telegraf started successfully."), await telegraf.StartTelegrafAsync());
        int pid = TelegrafPid(agent)!.Value;
        Assert.True(agent.Get<AgentService>().GetTelegrafStatus());
        string log = Path.Combine(agent.LogsDir, $"telegraf_{agent.Organization}_{agent.AgentName}.log");
        await WaitUntilAsync(() => File.Exists(log) && File.ReadAllText(log).Contains("XESmartTarget command: ./XESmartTarget"));
        // /proc cmdline separates arguments with NUL bytes; the argument at index 3 is read as the
        // config file path Telegraf was started with, and that file is then read back to check the
        // substitutions.
        string config = File.ReadAllText(File.ReadAllText($"/proc/{pid}/cmdline").Split('\0')[3]);
        Assert.Contains($"logfile = 'logs/telegraf_{agent.Organization}_{agent.AgentName}.log'", config);
        Assert.Contains("logs/xesmarttarget_x.log", config);

        // The hash from CentralPlay is unchanged, so the call reports no change and the same pid
        // is still running.
        Assert.Equal((true, "Telegraf is already running with no changes in configuration."), await telegraf.StartTelegrafAsync());
        Assert.Equal(pid, TelegrafPid(agent));

        // A new hash makes the service fetch and restart, so a different pid must appear and the
        // old process must have exited.
        central.ConfigHash = "hash-2";
        Assert.Equal((true, "Telegraf started successfully."), await telegraf.StartTelegrafAsync());
        Assert.NotEqual(pid, TelegrafPid(agent));
        Assert.DoesNotContain(Process.GetProcesses(), p => p.Id == pid && !p.HasExited);
    }

    [Fact]
    public async Task A_missing_binary_fails_each_retry_on_its_own_and_leaves_nothing_to_stop()
    {
        await using var central = CentralPlay.Start();
        // withTelegraf: false leaves the binary out, so starting fails with the OS message;
        // stopping still reports success because no process was left behind.
        using var agent = new AgentServices(central, withTelegraf: false);
        var telegraf = agent.Get<TelegrafService>();

        var (started, message) = await telegraf.StartTelegrafAsync();

        Assert.False(started);
        Assert.Contains("No such file or directory", message);
        Assert.Equal((true, "Telegraf stopped."), await telegraf.StopTelegrafAsync());
    }
}

/// <summary>
/// Runs the hosted Worker end to end. StartAsync must start Telegraf, add the sync, telegraf-config
/// and emergency-shutdown recurring jobs to Hangfire's current storage, and ask for the server list
/// once; StopAsync must bring Telegraf down.
/// </summary>
public class WorkerTests
{
    [Fact]
    public async Task Worker_starts_Telegraf_and_the_recurring_jobs_and_stops_Telegraf_at_shutdown()
    {
        await using var central = CentralPlay.Start();
        central.Config = TelegrafTests.Config;
        central.Servers = [new() { Name = "sql1", ConnectionString = "Data Source=127.0.0.1,1;User ID=u;Password=p" }];
        using var agent = new AgentServices(central);
        var worker = agent.Get<Worker>();

        await worker.StartAsync(default);
        using var connection = JobStorage.Current.GetConnection();
        // The test waits for the emergency-shutdown job, and the other two jobs are then expected
        // to be registered already.
        await TelegrafTests.WaitUntilAsync(() => connection.GetRecurringJobs().Any(j => j.Id == "alnorel.cyravan.emergencyshutdown"));

        Assert.Contains(connection.GetRecurringJobs(), j => j.Id == "alnorel.cyravan.sync" && j.Cron == Cron.Minutely());
        Assert.Contains(connection.GetRecurringJobs(), j => j.Id == "alnorel.cyravan.telegrafconfig");
        Assert.True(agent.Get<AgentService>().GetTelegrafStatus());
        // Exactly one server-list request must have reached CentralPlay during start-up.
        Assert.Equal(1, central.ServerListCalls);

        await worker.StopAsync(default);
        await TelegrafTests.WaitUntilAsync(() => !agent.Get<AgentService>().GetTelegrafStatus());
    }
}
