/*
 * Drives the config wizard end to end as a separate process, using the shared WizardHost fixture,
 * which publishes the agent, points the settings at a local central API process and puts the
 * systemctl from stubs/ first on PATH. Each test sets up its state through AddAgent, runs verbs
 * through Wizard, and then checks the exit code, the output, the unit file, the credential store
 * and the systemctl state. Dispose runs after every test and removes the unit, AppConfig.json and
 * the organization's credentials, so each test starts from nothing. xunit runs the tests of one
 * class one after another, which these tests need because they share files on disk.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ConfigWizard.Core;
using ConfigWizard.Core.Model;
using ConfigWizard.Core.Services;
using Xunit;
using static ConfigWizard.Tests.WizardHost;

namespace ConfigWizard.Tests;

/// <summary>
/// Each verb through the wizard's own start, run as a process. The tests share AppConfig.json
/// beside the wizard, so they run one after another; each leaves no unit, agent or entry behind.
/// </summary>
public class WizardTests : IClassFixture<WizardHost>, IDisposable
{
    /// <summary>
    /// Unit is the service name the wizard derives for Org and Agent. The first test asserts that
    /// AgentConfig produces exactly this name, and the cleanup and systemctl checks use it
    /// directly.
    /// </summary>
    const string Org = "cwtests", Agent = "agent1", Unit = "cyravanagent_cwtests_agent1";
    /// <summary>
    /// The path where the unit installer writes. Tests check for it after install, enroll and
    /// uninstall.
    /// </summary>
    static readonly string UnitFile = $"/etc/systemd/system/{Unit}.service";
    readonly WizardHost _host;

    public WizardTests(WizardHost host) => _host = host;

    /// <summary>
    /// Run reports failures as exit codes instead of throwing, so stopping and disabling a unit
    /// that was never installed does not interrupt the rest of the cleanup.
    /// </summary>
    public void Dispose()
    {
        Run("systemctl", "stop", Unit);
        Run("systemctl", "disable", Unit);
        File.Delete(UnitFile);
        // Removes the per-unit .out file that the systemctl on PATH keeps, so the next test's unit
        // starts without it.
        File.Delete($"/run/systemctl-stub/{Unit}.out");
        File.Delete(AppConfig.CONFIG_FILE);
        // RemoveCredentials drops only entries whose Target contains the organization name, so
        // other entries in the store shared with the agent survive.
        RemoveCredentials(Org);
    }

    /// <summary>An entry for cwtests/agent1 in AppConfig.json, with its systemd unit when installed.</summary>
    static AgentConfig AddAgent(bool installed)
    {
        var config = new AppConfig { OrganizationName = Org, Agents = new() };
        var agent = new AgentConfig(Agent, config);
        config.Agents.Add(agent);
        AppConfig.WriteConfig(config);
        // The unit is built from the agent's own service name, description, credential, arguments
        // and path, the same values AppConfig.json holds, so the wizard finds the unit it expects.
        if (installed)
            AgentServiceFactory.Create(agent.Service.Name, agent.Service.Description, agent.Service.Credential, agent.Service.Arguments, agent.Service.Path).Install();
        return agent;
    }

    /// <summary>
    /// Returns the trimmed stdout of is-active, such as "active" or "inactive", and ignores the
    /// exit code.
    /// </summary>
    static string? Active() => Run("systemctl", "is-active", Unit).Output.Trim();

    /// <summary>Waits until the agent answers on its loopback port (it may still be starting).</summary>
    static void WaitForAgentApi()
    {
        // Polls up to 30 times at 500 ms, about 15 seconds, matching both organization and agent
        // name. On timeout it returns silently and leaves the later assertions to fail.
        for (int i = 0; i < 30 && !AgentConfig.DiscoverAgentsAsync().Result.Any(r => r.Organization == Org && r.Name == Agent); i++) Thread.Sleep(500);
    }

    [Fact]
    public void AppConfig_WriteThenRead_KeepsOrganizationAgentsAndServiceUserButNotTheLoopbackPort_AndDeleteDropsTheEntry()
    {
        var config = new AppConfig { OrganizationName = Org, OrganizationKey = "secret", Agents = new() };
        config.Agents.Add(new AgentConfig(Agent, config) { ApiPort = 5100 });
        config.Agents[0].Service.Credential = new Credential("svcuser", "pw");
        AppConfig.WriteConfig(config);
        // A second organization is written so the read can show that WriteConfig keeps entries per
        // organization instead of replacing the file.
        AppConfig.WriteConfig(new AppConfig { OrganizationName = "other", Agents = new() });

        var read = AppConfig.ReadConfig().Single(c => c.OrganizationName == Org);
        var agent = read.Agents.Single();
        // ApiPort is set to 5100 but reads back as -1, so the loopback port is not persisted. The
        // service name shows the cwtests_agent1 naming.
        Assert.Equal((Agent, Unit, -1, "svcuser"), (agent.AgentName, agent.Service.Name, agent.ApiPort, agent.Service.Credential.UserName));
        Assert.Equal(config.Agents[0].Service.Arguments, agent.Service.Arguments);
        Assert.Null(read.OrganizationKey);
        // The organization key must be missing both from the object read back and from the raw
        // file text.
        Assert.DoesNotContain("secret", File.ReadAllText(AppConfig.CONFIG_FILE));

        // Deleting with the read entry removes only cwtests and leaves "other".
        AppConfig.WriteConfig(read, delete: true);
        Assert.Equal(new[] { "other" }, AppConfig.ReadConfig().Select(c => c.OrganizationName));
    }

    [Fact]
    public void Help_ListsEveryVerbWithExamples()
    {
        var (code, output) = Wizard("help");
        Assert.Equal(0, code);
        // Each verb must appear with two leading spaces and a trailing space, the layout of the
        // help list, so a verb merely mentioned in prose does not match.
        foreach (var verb in new[] { "install", "set-key", "set-serviceaccount", "network-check", "enroll", "uninstall", "set-service-user", "list", "start", "stop", "restart", "logs" })
            Assert.Contains($"  {verb} ", output);
        Assert.Contains("Examples:", output);
    }

    [Fact]
    public void NetworkCheck_ReportsWhetherTheApiAnswers()
    {
        Assert.Equal(0, Wizard("network-check").Code);
        try
        {
            // Assumes nothing listens on loopback port 9, so network-check must fail with 1. The
            // finally block restores the fixture's address because later tests read the same
            // CWConfig.json.
            PointAt(Path.Combine(Root, "005_ConfigWizardCmd", "CWConfig.json"), Path.Combine(Bin, "CWConfig.json"), "http://127.0.0.1:9/");
            var (code, output) = Wizard("network-check");
            Assert.Equal(1, code);
            Assert.Contains("not reachable", output);
        }
        finally
        {
            PointAt(Path.Combine(Root, "005_ConfigWizardCmd", "CWConfig.json"), Path.Combine(Bin, "CWConfig.json"), _host.BaseAddress);
        }
    }

    /// <summary>
    /// Both verbs check the key with the server before writing anything locally. After the refusal
    /// of "somekey", neither the unit file nor AppConfig.json may exist.
    /// </summary>
    [Theory]
    [InlineData("install", "-o", Org, "-a", Agent, "-k", "somekey")]
    [InlineData("set-key", "-o", Org, "-k", "somekey")]
    public void KeyVerbs_EndAtTheLicenceServersRefusal(params string[] args)
    {
        var (code, output) = Wizard(args);
        Assert.Equal(1, code);
        Assert.Contains("Key check failed", output);
        Assert.False(File.Exists(UnitFile));
        Assert.False(File.Exists(AppConfig.CONFIG_FILE));
    }

    [Fact]
    public async Task Enroll_StaysPendingUntilApproved_ThenInstallsTheAgentAndHandsItTheKeys()
    {
        // The wizard blocks until approval, so its stdout is read line by line while it is still
        // running.
        var psi = new ProcessStartInfo(Path.Combine(Bin, "ConfigWizardCmd")) { ArgumentList = { "enroll", "--no-browser" }, RedirectStandardOutput = true };
        using var wizard = Process.Start(psi)!;
        string? line;
        // Skips output until the line that carries the enrollment code. If the process ends first,
        // line is null and Regex.Match throws.
        while ((line = wizard.StandardOutput.ReadLine()) != null && !line.Contains("Enrollment code")) { }
        string code = Regex.Match(line!, "code ([0-9a-f-]+)").Groups[1].Value;
        Assert.Contains("pending", wizard.StandardOutput.ReadLine());

        using var http = new HttpClient { BaseAddress = new Uri(_host.BaseAddress) };
        // After 2.5 seconds the wizard must still be waiting and the server must still report the
        // code as pending, so it does not proceed on its own.
        await Task.Delay(2500);
        Assert.False(wizard.HasExited);
        Assert.Equal("pending", (await http.GetFromJsonAsync<JsonObject>($"api/v1/enrollment/status/{code}"))!["status"]!.ToString());
        (await http.PostAsync($"test/enrollment/{code}/approve?org={Org}&agent={Agent}", null)).EnsureSuccessStatusCode();
        // After the test-only approve call assigns the organization and agent, the first API key
        // from the status endpoint is the one the wizard must store.
        string key = (await http.GetFromJsonAsync<JsonObject>($"api/v1/enrollment/status/{code}"))!["apiKeys"]![0]!.ToString();

        // The rest of stdout is read before waiting for exit, so a full pipe cannot stall the
        // wizard. The text becomes the failure message if the exit code is not 0.
        string rest = await wizard.StandardOutput.ReadToEndAsync();
        await wizard.WaitForExitAsync();
        Assert.True(wizard.ExitCode == 0, rest);
        Assert.True(File.Exists(UnitFile));
        // The target is CyraVan_ plus the organization, holding the organization as user and the
        // key. The store file must be readable and writable by its owner only.
        Assert.Equal((Org, key), LinuxCredentialManager.GetCredentials($"CyraVan_{Org}"));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode("/var/XECredentials/cred.json"));
        await Task.Delay(3000); // the agent took its keys by ending itself with exit code 0
        Assert.Equal("active", Active());
    }

    [Fact]
    public void Start_RunsTheInstalledAgent_AndAgainReportsItsApiOnlyMode()
    {
        AddAgent(installed: true);
        Assert.Equal(0, Wizard("start", "-o", Org, "-a", Agent).Code);
        // The first start brings the unit up. The second finds the agent in API only mode and
        // restarts the service instead of failing.
        var (code, output) = Wizard("start", "-o", Org, "-a", Agent);
        Assert.True(code == 0, output);
        Assert.Contains("Agent is in API only mode, restarting service...", output);
        Assert.Contains($"{Unit}: Running", output);
        Assert.Equal("active", Active());
    }

    [Fact]
    public void List_ShowsTheAgentsStateAndLoopbackPort()
    {
        AddAgent(installed: true);
        Assert.Equal(0, Wizard("start", "-o", Org, "-a", Agent).Code);
        string output = "";
        // The list is retried until a tab-separated row shows the unit Running with a numeric port
        // and org/agent, because the agent may still be starting.
        for (int i = 0; i < 30 && !Regex.IsMatch(output, $@"{Unit}\tRunning\t\d+\t{Org}/{Agent}"); i++, Thread.Sleep(500))
            output = Wizard("list").Output;
        Assert.Matches($@"{Unit}\tRunning\t\d+\t{Org}/{Agent}", output);
    }

    [Fact]
    public void Logs_PrintsTheTailOfTheAgentsNewestLog()
    {
        // No unit is needed, because logs reads files from logs/ beside the wizard, named
        // organization-agent-log-date.
        AddAgent(installed: false);
        string logs = Path.Combine(Bin, "logs");
        Directory.CreateDirectory(logs);
        File.WriteAllText(Path.Combine(logs, $"{Org}-{Agent}-log-20200101.txt"), "old\n");
        // Both the file name and the write time mark the second file as the newer one.
        File.SetLastWriteTimeUtc(Path.Combine(logs, $"{Org}-{Agent}-log-20200101.txt"), DateTime.UtcNow.AddHours(-1));
        File.WriteAllLines(Path.Combine(logs, $"{Org}-{Agent}-log-20200102.txt"), Enumerable.Range(1, 9).Select(i => $"line {i}"));
        try
        {
            var (code, output) = Wizard("logs", "-o", Org, "-a", Agent, "--tail", "5");
            Assert.Equal(0, code);
            Assert.Equal(Enumerable.Range(5, 5).Select(i => $"line {i}"), output.Trim().Split('\n'));
        }
        finally
        {
            // Only files with the test organization's prefix are removed, because logs/ is shared
            // with the installed wizard.
            foreach (var file in Directory.GetFiles(logs, $"{Org}-*")) File.Delete(file);
        }
    }

    [Fact]
    public void Restart_StartsANewAgentProcess()
    {
        AddAgent(installed: true);
        Assert.Equal(0, Wizard("start", "-o", Org, "-a", Agent).Code);
        // The systemctl on PATH records the unit's process id in a .pid file. A different id after
        // restart proves that a new process started, not just that a status was reported.
        string pidFile = $"/run/systemctl-stub/{Unit}.pid", before = File.ReadAllText(pidFile);
        var (code, output) = Wizard("restart", "-o", Org, "-a", Agent);
        Assert.True(code == 0, output);
        Assert.NotEqual(before, File.ReadAllText(pidFile));
        Assert.Equal("active", Active());
    }

    [Fact]
    public void Stop_EndsTheAgent()
    {
        AddAgent(installed: true);
        Assert.Equal(0, Wizard("start", "-o", Org, "-a", Agent).Code);
        var (code, output) = Wizard("stop", "-o", Org, "-a", Agent);
        Assert.True(code == 0, output);
        Assert.Contains($"{Unit}: Stopped", output);
        Assert.Equal("inactive", Active());
    }

    [Fact]
    public void SetServiceUser_RewritesTheUnitAndKeepsTheUserInAppConfig()
    {
        AddAgent(installed: true);
        var (code, output) = Wizard("set-service-user", "-o", Org, "-a", Agent, "--service-user", "nobody");
        Assert.True(code == 0, output);
        // ReadUser parses the unit file, so the check covers the rewritten unit as well as the
        // saved configuration.
        Assert.Equal("nobody", LinuxServiceUnit.ReadUser(UnitFile));
        Assert.Equal("nobody", AppConfig.ReadConfig().Single().Agents.Single().Service.Credential.UserName);
    }

    [Fact]
    public void Uninstall_RemovesServiceEntryAndTheLastAgentsKey_ThoughTheServerRefusesTheKey()
    {
        AddAgent(installed: true);
        // This is the organization's only agent, so uninstall must also remove this stored key.
        LinuxCredentialManager.SaveCredentials($"CyraVan_{Org}", Org, "storedkey");
        Assert.Equal(0, Wizard("start", "-o", Org, "-a", Agent).Code);
        WaitForAgentApi();
        var (code, output) = Wizard("uninstall", "-o", Org, "-a", Agent);
        // Local removal of the key, unit and entry is checked before the exit code. The server
        // refuses "storedkey", which makes the run end with 1 even though the removal completed.
        Assert.DoesNotContain($"\"CyraVan_{Org}\"", File.ReadAllText("/var/XECredentials/cred.json"));
        Assert.False(File.Exists(UnitFile));
        Assert.Empty(AppConfig.ReadConfig().Single().Agents);
        Assert.Equal(1, code);
        Assert.Contains("refused", output);
    }

    [Fact]
    public async Task GetOrgLicense_ReadsTheKeyFromTheRunningAgent()
    {
        AddAgent(installed: true);
        LinuxCredentialManager.SaveCredentials($"CyraVan_{Org}", Org, "storedkey");
        Assert.Equal(0, Wizard("start", "-o", Org, "-a", Agent).Code);
        var config = AppConfig.ReadConfig().Single();
        string key = "";
        // Up to ten attempts, stopping at the first non-empty key. An empty string means the agent
        // did not answer yet.
        for (int i = 0; i < 10 && key == ""; i++) key = await new ConfigWizardManager().GetOrgLicense(config); // the agent may still be starting
        Assert.Equal("storedkey", key);
    }

    [Fact]
    public void UnknownAgent_IsReported()
    {
        AddAgent(installed: true);
        // The organization exists but the agent name does not, so stop fails with 1.
        var (code, output) = Wizard("stop", "-o", Org, "-a", "nosuchagent");
        Assert.Equal(1, code);
        Assert.Contains("'nosuchagent' not found", output);
    }

    [Fact]
    public void MissingOrganization_IsReported()
    {
        AddAgent(installed: false);
        // The agent exists under cwtests only, so the organization lookup fails before any agent
        // lookup.
        var (code, output) = Wizard("restart", "-o", "nosuchorg", "-a", Agent);
        Assert.Equal(1, code);
        Assert.Contains("Organization 'nosuchorg' not found", output);
    }

    [Fact]
    public void ServiceNotInstalled_IsReported()
    {
        AddAgent(installed: false);
        // The entry exists without a unit, so start must fail with 1 and leave systemctl not
        // reporting active.
        var (code, output) = Wizard("start", "-o", Org, "-a", Agent);
        Assert.Equal(1, code);
        Assert.Contains($"'{Unit}' is not installed", output);
        Assert.NotEqual("active", Active());
    }
}
