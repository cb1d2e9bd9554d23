/*
 * Hosted background service that starts the agent: it logs the configured organization and agent
 * name, checks file write access in its install folder, and tests connections to the servers
 * returned by the API proxy. Unless API-only mode is on, it then starts Telegraf, registers the
 * Hangfire sync and Telegraf-config jobs, and hooks Telegraf shutdown to the stopping token. The
 * emergency shutdown job is registered in both modes. After that, the method only idles until the
 * host cancels it.
 */
using Hangfire;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Alnorel.CyraVan.Agent.Jobs;
using Alnorel.CyraVan.Agent.Services;
using Serilog;
using System.Diagnostics;

namespace Alnorel.CyraVan.Agent
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private readonly IConfiguration _configuration;

        #region Services
        private readonly TelegrafService _telegrafService;
        private readonly ApiProxyService _apiProxyService;
        private readonly AgentService _agentService;
        #endregion

        /// <summary>
        /// All dependencies come from the host's service container; the constructor only stores
        /// them.
        /// </summary>
        public Worker(ILogger<Worker> logger,
            IConfiguration configuration, 
            TelegrafService telegrafService,
            ApiProxyService apiProxyService,
            AgentService agentService)
        {
            _logger = logger;
            _configuration = configuration;

            _telegrafService = telegrafService;
            _apiProxyService = apiProxyService;
            _agentService = agentService;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogDebug("AGENT IS STARTING TO WORK...");
            var org = _configuration["CyraVan:Api:Organization"];
            var agent = _configuration["CyraVan:AgentName"];
            _logger.LogInformation("Organization: {orgName}", org);
            _logger.LogInformation("AgentName: {agentName}", agent);

            //Permission hell...
            Log.Information("Checking directory permissions...");
            // Runs synchronously before anything else. Any failure is only logged, so startup
            // always continues.
            CheckDirectoryPermissions();

            Log.Information("Refreshing instances connections...");
            // The method is async void and is not awaited. It returns at its first await, so
            // Telegraf starts while connection tests are still running.
            RefreshInstancesConnections();
            if (!Program.IsApiOnlyMode){
                await _telegrafService.StartTelegrafAsync();

                // A fixed job id makes restarts replace the existing recurring job rather than add
                // a second one.
                RecurringJob.AddOrUpdate<CyraVanSyncJobs>("alnorel.cyravan.sync",
                    x => x.ExecuteAsync(),
                    Cron.Minutely);

                //Remove telegraf job when agent starts
                RecurringJob.RemoveIfExists("alnorel.cyravan.telegrafconfig");

                // Because the job was removed just before, any earlier stored definition is
                // discarded before this one is registered.
                RecurringJob.AddOrUpdate<CheckTelegrafConfigJob>("alnorel.cyravan.telegrafconfig",
                    x => x.ExecuteAsync(),
                    Cron.Minutely);

                // The job is re-registered after the if/else. Removing it here makes the
                // normal-mode path start from a fresh definition.
                RecurringJob.RemoveIfExists("alnorel.cyravan.emergencyshutdown");

                // Register takes a synchronous callback, so the stop call blocks on the task.
                // Exceptions are caught and logged so they do not escape the cancellation
                // callback.
                stoppingToken.Register(() =>
                {
                    try
                    {
                        _logger.LogDebug("AGENT SERVICE HAS BEEN MANUALLY STOPPED...");
                        // The success flag is ignored; only the returned output is logged.
                        var (success, output) = _telegrafService.StopTelegrafAsync().GetAwaiter().GetResult();
                        _logger.LogInformation("Telegraf service stopped: " + output);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error while stopping Telegraf service.");
                    }
                });
            }
            else
            {
                _logger.LogWarning("***** API ONLY MODE *****");
            }

            // Always run this job, regardless of normal operation mode
            RecurringJob.AddOrUpdate<EmergencyAutoShutdownJob>("alnorel.cyravan.emergencyshutdown",
                x => x.ExecuteAsync(),
                "*/5 * * * * *"); // Check every 5 seconds

            // Keeps ExecuteAsync alive. Each wait is 1000 * 100 = 100,000 ms (100 s). Cancellation
            // makes Task.Delay throw, which ends the method.
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(Convert.ToInt32(1000 * 100), stoppingToken);
            }            
        }

        // Idea from: https://stackoverflow.com/questions/18670998/how-to-check-for-access-controll-permissions
        // | Only check for write access. If your process has write access to a folder it will also have read access.
        // | No need to check for both cases in that scenario.        
        public static void CheckDirectoryPermissions()
        {
            var accessIssues = new List<string>();

            try
            {
                // When the app is launched through the dotnet host, the process executable is
                // dotnet itself. In that case the app's base directory is used instead of the
                // executable's folder.
                var executablePath = Process.GetCurrentProcess().MainModule!.FileName;
                var executableFileName = Path.GetFileNameWithoutExtension(executablePath);

                string parentFolder;
                if ("dotnet".Equals(executableFileName, StringComparison.InvariantCultureIgnoreCase))
                {
                    parentFolder = AppContext.BaseDirectory;
                }
                else
                {
                    parentFolder = Path.GetDirectoryName(executablePath)!;
                }

                // Test write operation
                var testFilePath = Path.Combine(parentFolder, "permission_test.txt");
                // If this write or delete throws, the outer catch reports the problem and the
                // per-file scan is skipped.
                File.WriteAllText(testFilePath, "test");
                File.Delete(testFilePath); // Cleanup

                // Check all files and subdirectories recursively for write access
                foreach (var entry in Directory.GetFiles(parentFolder, "*.*", SearchOption.AllDirectories))
                {
                    try
                    {
                        // Opening each file for ReadWrite and disposing it at once tests write
                        // access without changing the file. Each failing file adds its exception
                        // message to the list.
                        using (File.Open(entry, FileMode.Open, FileAccess.ReadWrite)) { }
                    }
                    catch (Exception ex)
                    {
                        accessIssues.Add(ex.Message);
                    }
                }

                if (accessIssues.Count > 0)
                {
                    // The collected messages are joined with blank lines between them. The same
                    // text goes to both the Event Log and Serilog.
                    var warningMessage = $"Permission check failed: the agent does not have access to {accessIssues.Count} files or directories.\n" +
                                         $"Files with issues: {string.Join("\n\n", accessIssues)}";
                    LogToEventViewer(warningMessage);
                    Log.Warning(warningMessage);
                }
                else
                {
                    Log.Information("Permission check passed: the agent has read/write access to all files and directories.");
                }
            }
            catch (Exception ex)
            {
                LogToEventViewer("An unexpected error occurred during the permission check.\n" + ex.Message);
                Log.Warning("An unexpected error occurred during the permission check.\n" + ex.Message);
            }
        }

        /// <summary>
        /// On Windows, writes a Warning entry to the Application log under the "cyravan agent"
        /// source, creating the source first if it is missing. Errors are caught and sent to
        /// Serilog. On other systems it logs the message through Serilog only.
        /// </summary>
        private static void LogToEventViewer(string message)
        {
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    if (!EventLog.SourceExists("cyravan agent"))
                    {
                        EventLog.CreateEventSource("cyravan agent", "Application");
                    }
                    EventLog.WriteEntry("cyravan agent", message, EventLogEntryType.Warning);
                }
                catch (UnauthorizedAccessException)
                {
                    // Fallback to file logging if Event Viewer is inaccessible
                    Log.Warning("Failed to log to Event Viewer due to insufficient permissions. " + message);
                }
                catch (Exception ex)
                {
                    Log.Warning("Unexpected error while logging to Event Viewer: " + ex.Message);
                }                
            }
            else
            {
                Log.Warning("[Linux] Event Viewer is not supported. Original message: " + message);
            }
        }

        /// <summary>
        /// Fetches the server list, then tests each server one after another. A failing server is
        /// logged as a warning and the loop moves on; a failure fetching the list is logged as an
        /// error. The test result itself is not used.
        /// </summary>
        public async void RefreshInstancesConnections()
        {
            try
            {
                var servers = await _apiProxyService.GetServersAsync();

                foreach (var server in servers) {
                    try
                    {
                        var result = await _agentService.TestConnectionAsync(server);
                        Log.Debug("Tested connection towards " + server.Name);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Instance " + server.Name + " couldn't be verified: " + ex.Message);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while refreshing instances connections.");                
            }
        }

    }
}
