/*
 * Builds the agent's dependency-injection container for a test: a temporary root holding agent/,
 * logs/ and optionally the telegraf stub, the agent's static program path redirected there, and
 * in-memory configuration aimed at a CentralPlay. Tests resolve services through Get, and Dispose
 * tears everything down.
 */
using System.Reflection;
using Alnorel.CyraVan.Agent;
using Alnorel.CyraVan.Agent.Handlers;
using Alnorel.CyraVan.Agent.Jobs;
using Alnorel.CyraVan.Agent.Services;
using Hangfire;
using Hangfire.InMemory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Tests;

/// <summary>
/// The agent's services registered as Program registers them, pointed at a CentralPlay, for the
/// jobs behind the licence check. Program.ProgramPath is a temporary folder holding the Telegraf
/// stand-in, as the installed layout holds telegraf beside the agent's folder.
/// </summary>
public sealed class AgentServices : IDisposable
{
    /// <summary>
    /// Hangfire's static JobStorage.Current is set once per process, before any instance, so code
    /// that reads it finds an in-memory store rather than the unset default.
    /// </summary>
    static AgentServices() => JobStorage.Current = new InMemoryStorage();

    public ServiceProvider Provider { get; }
    /// <summary>
    /// Taking the first eight hex digits of a new Guid, e.g. "org3f9a1c20", keeps each instance's
    /// organization and cache file name apart.
    /// </summary>
    public string Organization { get; } = "org" + Guid.NewGuid().ToString("N")[..8];
    public string AgentName { get; } = "agent1";
    public string Root { get; } = Directory.CreateTempSubdirectory("agent-tests").FullName;
    public string ProgramDir => Path.Combine(Root, "agent");
    public string LogsDir => Path.Combine(Root, "logs");

    public AgentServices(CentralPlay central, string? apiKey = null, bool withTelegraf = true)
    {
        Directory.CreateDirectory(ProgramDir);
        Directory.CreateDirectory(LogsDir);
        Directory.CreateDirectory("/var/XECredentials"); // made by the agent's installer
        if (withTelegraf)
            File.Copy(Path.Combine(RunningProgram.RepoRoot, "stubs", "telegraf"), Path.Combine(Root, "telegraf"));
        // Writes the agent Program's private static field path by reflection; this is
        // process-wide, so overlapping instances point the agent at whichever root was set last.
        typeof(Program).GetField("path", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, ProgramDir);

        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["CyraVan:Api:BaseUrl"] = central.BaseUrl,
            ["CyraVan:Api:Organization"] = Organization,
            ["CyraVan:AgentName"] = AgentName,
        }).Build();
        var keys = new ApiKeyProvider();
        if (apiKey != null) keys.Rotate(apiKey);

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(config);
        services.AddSingleton<IApiKeyProvider>(keys);
        services.AddTransient<ApiKeyHandler>();
        services.AddSingleton<ICredentialService>(new LinuxCredentialService());
        services.AddSingleton<ApiProxyService>();
        services.AddSingleton<TelegrafService>();
        services.AddSingleton<AgentService>();
        services.AddSingleton<QueryPlanService>();
        services.AddSingleton<RunningQueriesService>();
        services.AddSingleton<AgentHubCommandHandler>();
        services.AddSingleton<BackgroundCommandService>();
        services.AddSingleton<Worker>();
        services.AddTransient<CyraVanSyncJobs>();
        services.AddTransient<CyraVanJobs>();
        services.AddHttpClient("api", c => c.BaseAddress = new Uri(central.BaseUrl)).AddHttpMessageHandler<ApiKeyHandler>();
        Provider = services.BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    /// <summary>
    /// A relative path, so the file lands in the current working directory rather than under Root
    /// and Dispose must delete it separately.
    /// </summary>
    public string CacheFile => $"scheduleCache_{Organization}_{AgentName}.json";

    public void Dispose()
    {
        // Telegraf is stopped through the resolved TelegrafService before the provider that owns
        // it is disposed.
        Get<TelegrafService>().StopTelegrafAsync().GetAwaiter().GetResult();
        Provider.Dispose();
        File.Delete(CacheFile);
        Directory.Delete(Root, true);
    }
}
