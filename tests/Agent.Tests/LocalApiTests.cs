/*
 * Tests the agent's loopback HTTP API by running the built agent as a separate process against the
 * StandIn program. RunningAgent starts StandIn on a free port and waits for its listening line. It
 * then starts the agent with the licence key not-a-valid-key and reads the API port from the
 * agent's log to set the client's base address. The status test confirms the agent is in API-only
 * mode, and LocalApiTests share that one agent. EnrollmentTests starts its own, because a
 * successful enrollment makes the agent exit. Credential results are checked directly through
 * LinuxCredentialManager.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ConfigWizard.Core.Model;

namespace Agent.Tests;

/// <summary>The agent started against the stand-in, in API-only mode, serving its loopback API.</summary>
public sealed class RunningAgent : IAsyncLifetime
{
    /// <summary>
    /// The random eight-character suffix keeps this organization's credential targets apart from
    /// those of other tests and runs.
    /// </summary>
    public string Organization { get; } = "org" + Guid.NewGuid().ToString("N")[..8];
    public RunningProgram StandIn { get; private set; } = null!;
    public RunningProgram Agent { get; private set; } = null!;
    public HttpClient Http { get; } = new();

    public async Task InitializeAsync()
    {
        int port = RunningProgram.FreePort();
        StandIn = RunningProgram.StandIn(port);
        // The agent starts only after StandIn has logged that it listens, so the agent's start-up
        // requests find a server.
        await StandIn.WaitForAsync("Now listening on");
        Directory.CreateDirectory("/var/XECredentials");
        Agent = RunningProgram.Agent($"--CyraVan:Api:BaseUrl=http://127.0.0.1:{port}/", $"--CyraVan:Api:Organization={Organization}", "--CyraVan:Api:LicenseKey=not-a-valid-key");
        // The API port is read from the line the agent logs when it starts listening; requests are
        // relative to the agentapi path.
        Http.BaseAddress = new Uri($"http://127.0.0.1:{await Agent.AgentPortAsync()}/agentapi/");
    }

    public Task DisposeAsync()
    {
        Agent.Dispose();
        StandIn.Dispose();
        return Task.CompletedTask;
    }
}

public class LocalApiTests(RunningAgent agent) : IClassFixture<RunningAgent>
{
    readonly HttpClient _http = agent.Http;

    [Fact]
    public async Task Status_reports_the_agent_in_api_only_mode()
    {
        var status = await _http.GetFromJsonAsync<JsonElement>("status");
        Assert.Equal(agent.Organization, status.GetProperty("organization").GetString());
        Assert.Equal("agent1", status.GetProperty("name").GetString());
        // pid is compared with the process the test itself started, so the answer comes from that
        // agent.
        Assert.Equal(agent.Agent.Process.Id, status.GetProperty("pid").GetInt32());
        Assert.True(status.GetProperty("isApiOnlyMode").GetBoolean());
        Assert.False(status.GetProperty("isDataCollectionRunning").GetBoolean());
    }

    [Fact]
    public async Task Health_answers_get_and_head()
    {
        Assert.Equal("Healthy", await _http.GetStringAsync("health"));
        var head = await _http.SendAsync(new HttpRequestMessage(HttpMethod.Head, "health"));
        Assert.Equal(HttpStatusCode.OK, head.StatusCode);
    }

    [Fact]
    public async Task Only_loopback_pages_may_read_answers_cross_origin()
    {
        // Only the header is checked: a localhost origin gets Access-Control-Allow-Origin and an
        // outside origin gets no such header.
        foreach (var (origin, allowed) in new[] { ("http://localhost:8080", true), ("https://portal.example.com", false) })
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "health");
            request.Headers.Add("Origin", origin);
            var response = await _http.SendAsync(request);
            Assert.Equal(allowed, response.Headers.Contains("Access-Control-Allow-Origin"));
        }
    }

    [Fact]
    public async Task Credential_write_read_and_delete_go_to_the_linux_store()
    {
        string target = "CyraVan_" + agent.Organization;
        var write = await _http.PostAsJsonAsync("credential/write", new { Target = target, UserName = agent.Organization, Key = "key-1" });
        Assert.Equal(HttpStatusCode.OK, write.StatusCode);
        // The write is checked by reading the store directly, not through the API.
        Assert.Equal((agent.Organization, "key-1"), LinuxCredentialManager.GetCredentials(target));

        // The read endpoint takes the same body shape as a write, with UserName and Key left
        // empty.
        var read = await (await _http.PostAsJsonAsync("credential/read", new { Target = target, UserName = "", Key = "" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("key-1", read.GetProperty("key").GetString());
        Assert.Equal(agent.Organization, read.GetProperty("userName").GetString());

        // An empty key deletes, as the config wizard's uninstall sends it.
        var delete = await _http.PostAsJsonAsync("credential/write", new { Target = target, UserName = agent.Organization, Key = "" });
        Assert.Equal(HttpStatusCode.OK, delete.StatusCode);
        read = await (await _http.PostAsJsonAsync("credential/read", new { Target = target, UserName = "", Key = "" })).Content.ReadFromJsonAsync<JsonElement>();
        // After the delete, a read still answers, with an empty key rather than an error.
        Assert.Equal("", read.GetProperty("key").GetString());
    }

    [Fact]
    public async Task Getlogs_sends_the_agent_log_as_a_zip()
    {
        var response = await _http.GetAsync("getlogs");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/zip", response.Content.Headers.ContentType!.MediaType);
        // The header may quote the file name, so the quotes are trimmed before checking the
        // -log.zip ending.
        Assert.EndsWith("-log.zip", response.Content.Headers.ContentDisposition!.FileName!.Trim('"'));
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        // Exactly one entry carries the organization-agent1-log- prefix. Its text shows the agent
        // wrote its API-only mode messages there.
        var entry = Assert.Single(zip.Entries, e => e.Name.StartsWith($"{agent.Organization}-agent1-log-"));
        using var reader = new StreamReader(entry.Open());
        Assert.Contains("API ONLY MODE", reader.ReadToEnd());
    }

    [Fact]
    public async Task Enrollment_for_another_organization_is_refused()
    {
        var response = await _http.PostAsJsonAsync("enrollment/credentials", new { OrganizationName = "other", AgentName = "agent1", ApiKeys = new[] { "qmk_x" } });
        // The agent runs for its own organization, so enrollment for "other" answers 409 Conflict
        // and leaves that credential target empty.
        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        Assert.Equal("", LinuxCredentialManager.GetCredentials("CyraVan_other").password);
    }

    [Fact]
    public async Task Runningqueries_reports_the_refused_server_list()
    {
        var result = await _http.GetFromJsonAsync<JsonElement>("runningqueries");
        Assert.False(result.GetProperty("success").GetBoolean());
        // This agent gets no server list, and the endpoint reports GetServersAsync returning null
        // in errorMessage.
        Assert.Contains("GetServersAsync returned null", result.GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task Checkinstance_reports_the_connection_error()
    {
        var result = await (await _http.PostAsJsonAsync("checkinstance", new { Name = "sql1", ConnectionString = "Data Source=127.0.0.1,1;User ID=u;Password=p;TrustServerCertificate=True" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(result.GetProperty("checkConnection").GetBoolean());
        Assert.False(string.IsNullOrEmpty(result.GetProperty("errorMessage").GetString()));
    }
}

public class EnrollmentTests
{
    [Fact]
    public async Task Enrollment_from_loopback_stores_the_keys_and_restarts_an_api_only_agent()
    {
        string org = "org" + Guid.NewGuid().ToString("N")[..8];
        int port = RunningProgram.FreePort();
        using var standIn = RunningProgram.StandIn(port);
        await standIn.WaitForAsync("Now listening on");
        Directory.CreateDirectory("/var/XECredentials");
        using var agent = RunningProgram.Agent($"--CyraVan:Api:BaseUrl=http://127.0.0.1:{port}/", $"--CyraVan:Api:Organization={org}", "--CyraVan:Api:LicenseKey=not-a-valid-key");
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{await agent.AgentPortAsync()}/agentapi/") };

        // The two keys are stored in order: the first under the organization's target, the second
        // under the _backup1 target.
        var response = await http.PostAsJsonAsync("enrollment/credentials", new { OrganizationName = org, AgentName = "agent1", ApiKeys = new[] { "qmk_primary", "qmk_spare" } });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal((org, "qmk_primary"), LinuxCredentialManager.GetCredentials("CyraVan_" + org));
        Assert.Equal((org, "qmk_spare"), LinuxCredentialManager.GetCredentials($"CyraVan_{org}_backup1"));
        // After storing keys, the API-only agent asks for a restart and its process exits. The
        // wait is capped at 20 seconds and prints the output on failure.
        Assert.True(agent.Process.WaitForExit(20000), agent.Output);
        Assert.Contains("Agent is in API-only mode, requesting restart.", agent.Output);
    }
}
