// Start of the config wizard command line: parses the verbs and carries each out through
// ConfigWizard.Core. Beside the executable: CWConfig.json (API addresses), NLog.config
// (logs/ConfigWizard.log) and AppConfig.json (the organizations and their agents).
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using CommandLine;
using CommandLine.Text;
using ConfigWizard.Core;
using ConfigWizard.Core.Model;
using ConfigWizard.Core.Services;
using ConfigWizardCmd;
using Newtonsoft.Json;

var logger = NLog.LogManager.GetLogger("ConfigWizard");
var manager = new ConfigWizardManager();
// CWConfig.json is read once at start; a missing file throws before the try below, so no exit code
// is chosen for it. cw.BaseAddress serves the key checks, network-check and enrollment, and
// cw.EnrollAddress the approval page.
var cw = JsonConvert.DeserializeObject<CWConfig>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CWConfig.json")))!;
// FindOrg and OrgOrNew search this list, loaded once; every verb that saves changes writes its
// config back with AppConfig.WriteConfig.
var configs = AppConfig.ReadConfig();
// Each verb type here needs a handler in MapResult below, and Help builds its verb index from this
// same array.
Type[] verbs = { typeof(HelpOptions), typeof(InstallOptions), typeof(SetKeyOptions), typeof(SetServiceAccountOptions), typeof(NetworkCheckOptions),
    typeof(EnrollOptions), typeof(UninstallOptions), typeof(SetServiceUserOptions), typeof(ListOptions), typeof(StartOptions), typeof(StopOptions),
    typeof(RestartOptions), typeof(LogsOptions) };
// With HelpWriter null the parser prints nothing itself, so Usage and Help alone decide what is
// written, where, and with which exit code.
var parser = new Parser(s => s.HelpWriter = null);
var result = parser.ParseArguments(args, verbs);

try
{
    // Every handler yields the process exit code: 0 on success, 1 from Fail. A plain `help`
    // (HelpVerbRequestedError with Matched false) prints the full Help; other errors, such as
    // `help <verb>`, go to Usage.
    return await result.MapResult(
        (HelpOptions _) => Task.FromResult(Help()),
        (InstallOptions o) => Install(o),
        (SetKeyOptions o) => SetKey(o),
        (SetServiceAccountOptions o) => SetServiceAccount(o),
        (NetworkCheckOptions _) => NetworkCheck(),
        (EnrollOptions o) => Enroll(o),
        (UninstallOptions o) => Uninstall(o),
        (SetServiceUserOptions o) => Task.FromResult(SetUser(FindOrg(o.OrgName), o.AgentName, new Credential(o.ServiceUser, ""))),
        (ListOptions _) => List(),
        (StartOptions o) => Start(o),
        (StopOptions o) => Stop(o),
        (RestartOptions o) => Task.FromResult(Restart(o)),
        (LogsOptions o) => Task.FromResult(Logs(o)),
        errs => Task.FromResult(errs.Any(e => e is HelpVerbRequestedError { Matched: false }) ? Help() : Usage(errs)));
}
catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
{
    // This filtered catch sits before the general one, so a 401 from any API call gets its own
    // message instead of the raw exception text.
    return Fail("The CyraVan API refused the organization key (401 Unauthorized).", ex);
}
catch (Exception ex)
{
    return Fail(ex.Message, ex);
}
finally
{
    // Flushing in finally writes buffered log lines out before the process ends, including after a
    // failure.
    NLog.LogManager.Flush();
}

// Logs at Error level with the exception and returns 1, which each verb hands back as its exit
// code.
int Fail(string message, Exception? ex = null)
{
    logger.Error(ex, message);
    return 1;
}

// Help of one verb (`help <verb>`, `<verb> --help`) or the parse errors with the usage.
int Usage(IEnumerable<Error> errs)
{
    // A help or version request counts as success and goes to stdout with code 0; real parse
    // errors go to stderr with code 1.
    bool asked = errs.IsHelp() || errs.IsVersion();
    (asked ? Console.Out : Console.Error).WriteLine(HelpText.AutoBuild(result, h => h));
    return asked ? 0 : 1;
}

int Help()
{
    // Parsing empty arguments gives a result to build a verb index from; AutoHelp and AutoVersion
    // are off so no --help or --version lines are added.
    var help = HelpText.AutoBuild(parser.ParseArguments(Array.Empty<string>(), verbs), h => { h.AutoHelp = h.AutoVersion = false; return h; }, e => e, verbsIndex: true);
    help.AddPreOptionsLine("Usage: ConfigWizardCmd <verb> [options]   (options of a verb: ConfigWizardCmd help <verb>)");
    help.AddPostOptionsLines(new[]
    {
        "Examples:",
        "  ConfigWizardCmd network-check",
        "  ConfigWizardCmd enroll --no-browser [--server http://127.0.0.1:5080/] [--service-user svc] [--container]",
        "  ConfigWizardCmd install -o org1 -a agent1 -k <organization key> [-u <service user> -p <password>]",
        "  ConfigWizardCmd set-key -o org1 -k <organization key>",
        "  ConfigWizardCmd set-serviceaccount -o org1 -a agent1 -k <organization key>",
        "  ConfigWizardCmd set-service-user -o org1 -a agent1 --service-user svc",
        "  ConfigWizardCmd list",
        "  ConfigWizardCmd start -o org1 -a agent1      (likewise stop, restart)",
        "  ConfigWizardCmd logs -o org1 -a agent1 --tail 5",
        "  ConfigWizardCmd uninstall -o org1 -a agent1",
    });
    Console.WriteLine(help);
    return 0;
}

// The match ignores case; the thrown exception reaches the top-level catch and ends the run with
// code 1.
AppConfig FindOrg(string org) =>
    configs.Find(c => string.Equals(c.OrganizationName, org, StringComparison.OrdinalIgnoreCase))
    ?? throw new Exception($"Organization '{org}' not found in {AppConfig.CONFIG_FILE}.");

// When config.Agents is null the lookup yields null, so the agent counts as not found and this
// throws.
AgentConfig FindAgent(AppConfig config, string agentName) =>
    config.Agents?.Find(a => a.AgentName.Equals(agentName, StringComparison.OrdinalIgnoreCase))
    ?? throw new Exception($"Agent '{agentName}' not found for organization '{config.OrganizationName}'.");

// A new service object is built from the saved configuration on each call, so each status read
// here reflects the agent's current state.
IAgentService Service(AgentConfig a) =>
    AgentServiceFactory.Create(a.Service.Name, a.Service.Description, a.Service.Credential, a.Service.Arguments, a.Service.Path);

// Prints the agent service's state; fails when it is not installed or not in the expected state.
int Report(AgentConfig agent, string expected)
{
    var service = Service(agent);
    string status = service.Status;
    // "Not Installed" is always a failure, whatever state was expected.
    if (status == "Not Installed") return Fail($"Agent service '{service.Name}' is not installed.");
    logger.Info($"{service.Name}: {status}");
    // Returns 0 only when the state matches, e.g. "Stopped" after the stop verb.
    return status == expected ? 0 : 1;
}

int Refused(AppConfig config) =>
    Fail($"Key check failed: the CyraVan API at {cw.BaseAddress} did not accept the key of organization '{config.OrganizationName}'.");

// An organization not yet known gets a fresh config with an empty agent list; Enroll adds its
// agent to it, while FindAgent throws on it.
AppConfig OrgOrNew(string org) =>
    configs.Find(c => string.Equals(c.OrganizationName, org, StringComparison.OrdinalIgnoreCase))
    ?? new AppConfig { OrganizationName = org, Agents = new() };

async Task<int> Install(InstallOptions o)
{
    var config = OrgOrNew(o.OrgName);
    // Without -k the key is taken from manager.GetOrgLicense for this organization.
    string key = o.Key ?? await manager.GetOrgLicense(config);
    if (await manager.VerifyLicenseAsync(config, key, cw) == null) return Refused(config);
    // The key is stored only after the API accepted it, so a refused key is never written to the
    // config.
    config.OrganizationKey = key;
    var agent = FindAgent(config, o.AgentName);
    // The saved credential is replaced only when -u is given; a missing password becomes an empty
    // string.
    if (o.User != null) agent.Service.Credential = new Credential(o.User, o.Password ?? "");
    await manager.InstallAgentAsync(config, agent.AgentName, cw);
    AppConfig.WriteConfig(config);
    return Report(agent, "Running");
}

async Task<int> SetKey(SetKeyOptions o)
{
    var config = OrgOrNew(o.OrgName);
    // A null answer from VerifyLicenseAsync means the API refused the key; nothing is changed
    // then.
    if (await manager.VerifyLicenseAsync(config, o.Key, cw) == null) return Refused(config);
    config.OrganizationKey = o.Key;
    // Running agents get the key through their local API.
    foreach (var agent in config.Agents.Where(a => Service(a).Status == "Running").ToList())
        await manager.StartAgentAsync(config, agent.AgentName, cw);
    AppConfig.WriteConfig(config);
    logger.Info($"Key of organization '{config.OrganizationName}' set.");
    return 0;
}

async Task<int> SetServiceAccount(SetServiceAccountOptions o)
{
    // Unlike install and set-key, the organization must already exist here.
    var config = FindOrg(o.OrgName);
    if (await manager.VerifyLicenseAsync(config, o.Key, cw) == null) return Refused(config);
    var credential = Credential.Prompt("CyraVan Agent", $"Service account of agent '{o.AgentName}'");
    // A null credential from the prompt ends the verb with code 1 and nothing changed.
    return credential == null ? Fail("No service account given.") : SetUser(config, o.AgentName, credential);
}

int SetUser(AppConfig config, string agentName, Credential credential)
{
    var agent = FindAgent(config, agentName);
    var service = Service(agent);
    if (!service.IsInstalled) return Fail($"Agent service '{service.Name}' is not installed.");
    // The state is read before the change, so only a service that was running is restarted
    // afterwards.
    bool running = service.Status == "Running";
    // Both the live service and the saved configuration get the credential, so WriteConfig keeps
    // it.
    service.Credential = agent.Service.Credential = credential;
    if (service is WindowsService windowsService) windowsService.SetServiceAccount();
    else service.Install(); // rewrites the unit's User=
    if (running) service.Restart();
    AppConfig.WriteConfig(config);
    logger.Info($"Service account of '{service.Name}' set to '{credential.UserName}'.");
    return 0;
}

async Task<int> NetworkCheck()
{
    // With a 10-second timeout, any HTTP answer, even an error status, counts as reachable; only
    // an exception fails the check.
    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    try
    {
        var response = await http.GetAsync(cw.BaseAddress);
        logger.Info($"CyraVan API at {cw.BaseAddress} answers (HTTP {(int)response.StatusCode}).");
        return 0;
    }
    catch (Exception ex)
    {
        return Fail($"CyraVan API at {cw.BaseAddress} is not reachable: {ex.Message}", ex);
    }
}

async Task<int> Enroll(EnrollOptions o)
{
    // --server overrides cw.BaseAddress for the enrollment calls only; the approval page still
    // uses cw.EnrollAddress.
    using var http = new HttpClient { BaseAddress = new Uri(o.Server ?? cw.BaseAddress) };
    var initiate = await http.PostAsJsonAsync("api/v1/enrollment/initiate", new { Environment.MachineName, o.Container });
    // A non-success answer throws here and the top-level catch turns it into exit code 1.
    var code = (await initiate.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<EnrollmentInitiateResponse>())!.EnrollmentCode;
    string url = $"{cw.EnrollAddress}?code={code}";
    logger.Info($"Enrollment code {code}: approve this machine at {url}");
    if (!o.NoBrowser) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    logger.Info("Waiting for approval (status: pending)...");
    EnrollmentStatusResponse status;
    // Polls every 2 seconds with no time limit; any status other than "pending" ends the loop.
    while ((status = (await http.GetFromJsonAsync<EnrollmentStatusResponse>($"api/v1/enrollment/status/{code}"))!).Status == "pending")
        await Task.Delay(2000);
    // Enrollment counts as done only with an organization, an agent and at least one API key.
    if (status.OrganizationName == null || status.AgentName == null || status.ApiKeys is not { Length: > 0 })
        return Fail($"Enrollment ended with status '{status.Status}'.");

    var config = OrgOrNew(status.OrganizationName);
    var agent = config.Agents.Find(a => a.AgentName.Equals(status.AgentName, StringComparison.OrdinalIgnoreCase));
    // An agent already in the config is reused; otherwise a new one is added under the enrolled
    // name.
    if (agent == null) config.Agents.Add(agent = new AgentConfig(status.AgentName, config));
    // On Windows without --service-user the credential is a per-agent virtual account built from
    // organization and agent names; elsewhere it changes only when --service-user is given.
    if (o.ServiceUser != null || RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        agent.Service.Credential = new Credential(o.ServiceUser ?? $"NT SERVICE\\qmonitoragent_{config.OrganizationName}_{agent.AgentName}", "");
    // In container mode no service is installed or started; the agent is expected to be running
    // already.
    if (!o.Container)
    {
        Service(agent).Install();
        await manager.StartAgentAsync(config, agent.AgentName, cw);
    }

    // The agent may still be starting, or StartAgentAsync restarted it: look its port up afresh.
    await agent.RefreshApiPortAsync();
    // The config is written before the port check, so the enrolled agent stays saved even when the
    // key handover fails.
    AppConfig.WriteConfig(config);
    // A port of zero or less means no running agent was found to hand the keys to.
    if (agent.ApiPort <= 0) return Fail($"Agent '{agent.AgentName}' of '{config.OrganizationName}' is not running: its keys could not be handed over.");
    (await http.PostAsJsonAsync($"http://127.0.0.1:{agent.ApiPort}/agentapi/enrollment/credentials",
        new { status.OrganizationName, status.AgentName, status.ApiKeys })).EnsureSuccessStatusCode();
    // An agent in API-only mode now ends itself with exit code 0, which Restart=on-failure does not
    // follow: restart the service so it runs with its keys, as the core does after it writes a key.
    if (!o.Container) Service(agent).Restart();
    logger.Info($"Enrolled: agent '{agent.AgentName}' of '{config.OrganizationName}' received its keys.");
    return 0;
}

async Task<int> Uninstall(UninstallOptions o)
{
    var config = FindOrg(o.OrgName);
    var agent = FindAgent(config, o.AgentName);
    // The service must be installed locally before the server is asked to delete the agent.
    if (!Service(agent).IsInstalled) return Fail($"Agent service '{agent.Service.Name}' is not installed.");
    // The stored key is replaced by the one manager.GetOrgLicense returns before the uninstall
    // call.
    config.OrganizationKey = await manager.GetOrgLicense(config);
    try
    {
        await manager.UninstallAgentAsync(config, agent.AgentName, cw);
        logger.Info($"Agent '{agent.AgentName}' uninstalled.");
        return 0;
    }
    finally
    {
        // The local service may be gone even when the server refused the deletion.
        if (!Service(agent).IsInstalled)
        {
            // The agent leaves the config only when its service is really gone, whether or not the
            // uninstall call threw.
            logger.Info($"Agent service '{agent.Service.Name}' removed from this machine.");
            config.Agents.Remove(agent);
            AppConfig.WriteConfig(config);
        }
    }
}

async Task<int> List()
{
    // Running agents are matched to configured ones by organization and agent name, ignoring case;
    // an agent with no match shows "-" as its port.
    var running = await AgentConfig.DiscoverAgentsAsync();
    Console.WriteLine("SERVICE\tSTATE\tPORT\tORG/AGENT");
    foreach (var config in configs)
        foreach (var agent in config.Agents ?? new())
        {
            var service = Service(agent);
            // Agents in the config whose service is not installed are left out of the table.
            if (!service.IsInstalled) continue;
            var port = running.Where(r => r.Organization.Equals(config.OrganizationName, StringComparison.OrdinalIgnoreCase)
                && r.Name.Equals(agent.AgentName, StringComparison.OrdinalIgnoreCase)).Select(r => r.Port.ToString()).FirstOrDefault() ?? "-";
            Console.WriteLine($"{service.Name}\t{service.Status}\t{port}\t{config.OrganizationName}/{agent.AgentName}");
        }
    return 0;
}

async Task<int> Start(StartOptions o)
{
    var config = FindOrg(o.OrgName);
    // After the start call the service's state is read afresh; anything but "Running" gives exit
    // code 1.
    await manager.StartAgentAsync(config, o.AgentName, cw);
    return Report(FindAgent(config, o.AgentName), "Running");
}

async Task<int> Stop(StopOptions o)
{
    var config = FindOrg(o.OrgName);
    await manager.StopAgentAsync(config, o.AgentName, cw);
    return Report(FindAgent(config, o.AgentName), "Stopped");
}

int Restart(RestartOptions o)
{
    // Restart acts on the local service only, with no call through the manager or the API.
    var agent = FindAgent(FindOrg(o.OrgName), o.AgentName);
    var service = Service(agent);
    if (!service.IsInstalled) return Fail($"Agent service '{service.Name}' is not installed.");
    service.Restart();
    return Report(agent, "Running");
}

// Prints the last lines of the agent's own log, which the agent writes to logs/ beside its folder.
int Logs(LogsOptions o)
{
    var config = FindOrg(o.OrgName);
    var agent = FindAgent(config, o.AgentName);
    // For a service path /opt/x/bin/agent this gives /opt/x/logs: the parent of the executable's
    // folder, then logs.
    string dir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(agent.Service.Path)!, "..", "logs"));
    // Among files named "<org>-<agent>-log-*.txt", the one written most recently is read.
    var file = Directory.Exists(dir)
        ? new DirectoryInfo(dir).GetFiles($"{config.OrganizationName}-{agent.AgentName}-log-*.txt").MaxBy(f => f.LastWriteTimeUtc)
        : null;
    if (file == null) return Fail($"No log of agent '{agent.AgentName}' in {dir}.");
    // Sharing ReadWrite and Delete lets the agent keep writing or rotating the file while it is
    // read.
    using var reader = new StreamReader(new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
    foreach (var line in reader.ReadToEnd().ReplaceLineEndings("\n").TrimEnd('\n').Split('\n').TakeLast(o.Tail))
        Console.WriteLine(line);
    return 0;
}
