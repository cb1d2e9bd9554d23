/*
 * Starts the real agent process against either the StandIn program or a CentralPlay instance and
 * checks how its start-up licence check settles into API-only mode. The evidence is the agent's
 * console output, its loopback status endpoint, and the licence calls and API keys CentralPlay
 * records. Each test uses a fresh organization name, so credentials stored by other tests or runs
 * do not apply.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ConfigWizard.Core.Model;

namespace Agent.Tests;

/// <summary>
/// The agent run from its start: the licence check reads the credential, asks the licence server,
/// and every refusal ends in API-only mode.
/// </summary>
public class StartTests
{
    static string NewOrg() => "org" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task Start_against_the_stand_in_is_refused_serves_api_only_and_stops_by_itself()
    {
        int port = RunningProgram.FreePort();
        using var standIn = RunningProgram.StandIn(port);
        await standIn.WaitForAsync("Now listening on");
        string org = NewOrg();
        using var agent = RunningProgram.Agent($"--CyraVan:Api:BaseUrl=http://127.0.0.1:{port}/", $"--CyraVan:Api:Organization={org}", "--CyraVan:Api:LicenseKey=not-a-valid-key");

        using var http = new HttpClient();
        var status = await http.GetFromJsonAsync<JsonElement>($"http://127.0.0.1:{await agent.AgentPortAsync()}/agentapi/status");
        Assert.True(status.GetProperty("isApiOnlyMode").GetBoolean());
        Assert.Equal(org, status.GetProperty("organization").GetString());

        // The agent stops by itself with exit code 0. The log shows the refusal, the shutdown
        // request, and that Hangfire was never configured.
        Assert.True(agent.Process.WaitForExit(60000), agent.Output);
        Assert.Equal(0, agent.Process.ExitCode);
        Assert.Contains("LICENSE NOT VALID (Response: Unauthorized), switching to API-ONLY mode", agent.Output);
        Assert.Contains("API ONLY MODE: Requesting shutdown.", agent.Output);
        Assert.DoesNotContain("Hangfire services configured", agent.Output);
    }

    [Fact]
    public async Task Licence_check_retries_a_transient_5xx_and_stops_at_the_401()
    {
        await using var central = CentralPlay.Start();
        // Queued statuses answer the licence calls in order. The 503 is treated as transient and
        // retried, and the 401 ends the check, so the log shows retry 1 of 11.
        central.LicenceStatuses.Enqueue(503);
        central.LicenceStatuses.Enqueue(401);
        using var agent = RunningProgram.Agent($"--CyraVan:Api:BaseUrl={central.BaseUrl}", $"--CyraVan:Api:Organization={NewOrg()}", "--CyraVan:Api:LicenseKey=not-a-valid-key");

        await agent.WaitForAsync("LICENSE NOT VALID \\(Response: Unauthorized\\)");
        // The API port line is awaited too, so start-up has gone past the licence check before the
        // calls are counted.
        await agent.AgentPortAsync();
        Assert.Contains("License check received transient response ServiceUnavailable, retry 1/11", agent.Output);
        // Two calls in all: the first, answered 503, and the retry that got 401, with no call
        // after it.
        Assert.Equal(2, central.LicenceCalls.Count);
    }

    [Fact]
    public async Task No_stored_credential_means_api_only_mode_without_asking_the_licence_server()
    {
        await using var central = CentralPlay.Start();
        string org = NewOrg();
        // The store is checked empty first, and no LicenseKey is passed, so the agent has no
        // credential and makes no licence call.
        Assert.Equal("", LinuxCredentialManager.GetCredentials("CyraVan_" + org).password);
        using var agent = RunningProgram.Agent($"--CyraVan:Api:BaseUrl={central.BaseUrl}", $"--CyraVan:Api:Organization={org}");

        await agent.WaitForAsync("Skipping hangfire in API only mode");
        await agent.AgentPortAsync();
        Assert.Empty(central.LicenceCalls);
    }

    [Fact]
    public async Task A_stored_credential_is_read_and_sent_to_the_licence_server()
    {
        await using var central = CentralPlay.Start();
        string org = NewOrg();
        Directory.CreateDirectory("/var/XECredentials");
        // The stored key is sent even though the licence server refuses it.
        LinuxCredentialManager.SaveCredentials("CyraVan_" + org, org, "stored-but-refused");
        using var agent = RunningProgram.Agent($"--CyraVan:Api:BaseUrl={central.BaseUrl}", $"--CyraVan:Api:Organization={org}");

        await agent.WaitForAsync("LICENSE NOT VALID");
        Assert.Single(central.LicenceCalls);
        // The XE credential is written from the stored licence for XESmartTarget.
        Assert.Equal("stored-but-refused", LinuxCredentialManager.GetCredentials($"{central.BaseUrl.Replace("http://", $"http://{org}@")}api/v1/configuration/xesmarttarget/agent1").password);
    }

    [Fact]
    public async Task An_api_key_from_configuration_is_sent_by_the_api_client()
    {
        await using var central = CentralPlay.Start();
        using var agent = RunningProgram.Agent($"--CyraVan:Api:BaseUrl={central.BaseUrl}", $"--CyraVan:Api:Organization={NewOrg()}", "--CyraVan:Api:ApiKey=qmk_from_config");

        await agent.AgentPortAsync();
        // The configured key reaches CentralPlay on some later request, so the test polls until
        // one is recorded.
        await TelegrafTests.WaitUntilAsync(() => !central.ApiKeysSent.IsEmpty);
        Assert.Equal("qmk_from_config", central.ApiKeysSent.First());
    }
}
