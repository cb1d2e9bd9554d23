/*
 * Runs QPilotService as the core registers it, against the QPilotLlmStandIn web app on a loopback
 * port chosen at start. Each test builds a fresh provider from AddCyraVanCore with QPilotAPI:Url
 * pointing at that app and swaps the usage repository for an in-memory recorder. It then checks
 * both the reply and the recorded usage. User asks record the caller and token counts, internal
 * calls record a system or unknown user under their own type, and an unreachable endpoint gives an
 * empty reply with zero tokens.
 */
using Alnorel.CyraVan.Core.App;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Services;
using Alnorel.CyraVan.Core.Util;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Core.Tests.Assessment;

/// <summary>
/// QPilot chats through the LLM endpoint stand-in (stubs/QPilotLlm) on 127.0.0.1, with the named
/// clients pointed at it by the QPilotAPI:Url setting.
/// </summary>
public class QPilotServiceTests : IAsyncLifetime
{
    private WebApplication _llm = null!;
    private string _llmUrl = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port; the bound address is read back after
        // start, and a trailing slash is added so it works as a base URL.
        _llm = QPilotLlmStandIn.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await _llm.StartAsync();
        _llmUrl = _llm.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";
    }

    public async Task DisposeAsync() => await _llm.DisposeAsync();

    /// <summary>
    /// Keeps every TrackAsync call in order so tests can assert user, type and token counts; the
    /// reading side is never used here.
    /// </summary>
    private sealed class RecordedUsage : IQPilotUsageRepository
    {
        public List<(string Org, string User, string Type, long In, long Out)> Calls = new();
        public Task TrackAsync(string orgName, string userName, string serviceType, long inputTokens = 0, long outputTokens = 0, CancellationToken ct = default)
        {
            Calls.Add((orgName, userName, serviceType, inputTokens, outputTokens));
            return Task.CompletedTask;
        }
        public Task<List<Alnorel.CyraVan.Core.App.Entities.QPilotUsageEntry>> GetUsageAsync(SqlConnectionInfo orgConnection, int days, CancellationToken ct = default)
            => throw new NotSupportedException();
    }

    private static IQPilotService Service(string apiUrl, RecordedUsage usage)
    {
        IConfiguration config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["QPilotAPI:Url"] = apiUrl }).Build();
        // The core's own registration, with usage recorded here instead of in the organization database.
        IServiceCollection services = new ServiceCollection().AddCyraVanCore(config);
        // Added after AddCyraVanCore, so this registration is the one resolved for
        // IQPilotUsageRepository, and usage goes to the recorder rather than to a database.
        services.AddScoped<IQPilotUsageRepository>(_ => usage);
        return services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IQPilotService>();
    }

    [Fact]
    public async Task Ask_ChatsWithTheEndpoint_AndRecordsTheUsage()
    {
        var usage = new RecordedUsage();

        string reply = await Service(_llmUrl, usage).AskIssueResolutionAsync("acme", "42", "alice");

        Assert.StartsWith("QPilot stand-in (issue) for acme: received", reply);
        var call = Assert.Single(usage.Calls);
        Assert.Equal(("acme", "alice", "issue"), (call.Org, call.User, call.Type));
        // The lower bound on input tokens only requires a prompt of some size, and output tokens
        // must be non-zero.
        Assert.True(call.In > 50 && call.Out > 0);
    }

    [Fact]
    public async Task InternalCalls_UseTheInternalClient_AndAreRecordedAsInternal()
    {
        var usage = new RecordedUsage();
        var service = Service(_llmUrl, usage);

        string reply = await service.TestAsync("acme");
        await service.AskLogAnalysisAsync("acme", "Summarise these errors");

        Assert.Contains("(test, internal)", reply);
        // TestAsync passes no caller, so it is recorded as (unknown) with type internal:test, and
        // log analysis is recorded with (system) as its user.
        Assert.Equal(new[] { ("(unknown)", "internal:test"), ("(system)", "loganalysis") },
            usage.Calls.Select(c => (c.User, c.Type)));
    }

    [Fact]
    public async Task Ask_WhenTheEndpointIsDown_ReturnsEmpty_AndRecordsTheCallWithoutTokens()
    {
        var usage = new RecordedUsage();
        // Keeps the scheme of the running endpoint but uses a fixed loopback port that the
        // QPilotLlmStandIn app is not bound to, so the HTTP call fails.
        string closedPort = new Uri(_llmUrl).GetLeftPart(UriPartial.Scheme) + "127.0.0.1:9/";

        string reply = await Service(closedPort, usage).AskHealthCheckAsync("acme", "dash-1", "bob");

        Assert.Equal("", reply);
        // The failed call is still tracked exactly once, with the organization and caller kept and
        // both token counts at zero.
        Assert.Equal(("acme", "bob", 0L, 0L), usage.Calls.Select(c => (c.Org, c.User, c.In, c.Out)).Single());
    }
}
