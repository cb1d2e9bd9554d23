/*
 * Runs the agent as a Windows service or systemd unit that hosts a loopback-only HTTP API with
 * Serilog logging. Unless a licence problem forces API-only mode, it also runs Hangfire and the
 * background services. Main fixes the working directory, installs a console bootstrap logger and
 * tries up to three times to build and run the host. Building invokes CreateHostBuilder's service
 * registration, which blocks on CheckApiOnlyMode: it finds the licence or API key, syncs the XE
 * credential and probes the backend with backoff. The static IsApiOnlyMode flag it sets then gates
 * Hangfire, the dashboard and a 30-second self-stop timer, while EnqueueDebug collects messages
 * that are flushed to Event Viewer on Windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

using Alnorel.CyraVan.Agent.Services;
using Alnorel.CyraVan.Core.Util;
using Serilog;
using Serilog.Events;
using Serilog.Exceptions;
using Serilog.Formatting.Json;



namespace Alnorel.CyraVan.Agent
{
    /// <summary>
    /// Holds only static state, the API-only flag, the program path and the debug buffer, which
    /// Main, the host callbacks and the licence check all share within the process.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// In "API only mode" the agent service still exposes the API but makes
        /// no other call, moreover it stops after a configurable amount of time.
        /// The only goal of this modality is to allow the user to see the swagger
        /// page log relevant messages before crashing.
        /// 
        /// The activation of this modality is automatically done when the license
        /// cannot be read or validated.
        /// </summary>
        public static bool IsApiOnlyMode { get; private set; } = false;

        // ── EventLog debug buffering (Windows only) ─────────────────────

        /// <summary>
        /// Buffered debug/trace messages that will be written to the
        /// Windows Event Viewer at Information level.
        /// </summary>
        static readonly List<string> debugBuffer = new List<string>();

        /// <summary>
        /// Null until Main assigns it, which is why LogsDirectory falls back to
        /// AppContext.BaseDirectory when it is read earlier.
        /// </summary>
        private static string path;

        // Reads the program path previously stored by Main().
        public static string ProgramPath
        {
            get { return path; }
        }

        // Log folder getter.
        public static string LogsDirectory
        {
            // Logs live in a sibling folder of the program directory: with path C:\app\bin this
            // returns C:\app\logs, because GetFullPath resolves the ".." segment.
            get { return Path.GetFullPath(Path.Combine(path ?? AppContext.BaseDirectory, "..", "logs")); }
        }

        public static int Main(string[] args)
        {
            // On Linux, explicitly initialize the SQLite library to prevent "array of length 0" error
            // when apt-installed sqlite3 native library is not properly linked
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                EnqueueDebug("Detected OS = Linux, calling SQLitePCL.Batteries_V2.Init()");
                SQLitePCL.Batteries_V2.Init();
            }

            // The main module's file name decides which directory counts as the program path;
            // under the dotnet host it names dotnet itself rather than the agent.
            var processModule = Process.GetCurrentProcess().MainModule;
            string fullPath = processModule.FileName;
            string exeName = Path.GetFileNameWithoutExtension(fullPath);

            EnqueueDebug($"Executable name detected: {exeName}. Full path: {fullPath}");

            /*
             "dotnet" means we are running in debug with visual studio, in that case 
             visual studio put the agent dlls elsewhere, and we need to copy the dependencies manually.
             */
            if ("dotnet".Equals(exeName, StringComparison.InvariantCultureIgnoreCase))
            {
                // Trimming the trailing separator gives the same separator-free form that
                // GetDirectoryName returns in the other branch.
                path = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            }
            else
            {
                path = Path.GetDirectoryName(fullPath);
            }

            EnqueueDebug($"Setting current directory to '{path}'");
            // The web content root, the web root and the static file provider are all built from
            // Directory.GetCurrentDirectory(), so this must happen before the host is built.
            Directory.SetCurrentDirectory(path);

            // Note that Serilog is configured in appsettings.json

            Log.Logger = new LoggerConfiguration()
               .MinimumLevel.Information()
               // Overrides the minimum level for specific namespaces. Useful to skip
               // most of HTTP and Hangfire messages.
               .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
               .MinimumLevel.Override("Microsoft.Hosting.Lifetime", LogEventLevel.Information)
               .Enrich.FromLogContext()
               .Enrich.WithExceptionDetails()
               .WriteTo.Console()
               .CreateBootstrapLogger();

            try
            {
                Log.Information("Start CyraVan agent.");

                int maxRetries = 3;
                // attempt is incremented at the top of the body rather than in the loop header, so
                // the catch already logs the right number; the first failure logs "Attempt 1".
                for (int attempt = 0; attempt < maxRetries;)
                {
                    try
                    {
                        attempt++;

                        // Build invokes the ConfigureServices callback, so the licence check and
                        // the API-only decision happen here. IsApiOnlyMode is only ever set to
                        // true, so once an attempt sets it, every later attempt stays in API-only
                        // mode.
                        var host = CreateHostBuilder(path, args).Build();

                        // Log the bound addresses once the application has fully started
                        var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
                        // Registered before Run so it fires after Kestrel has bound. Only then
                        // does the server report the real port, which matters when port 0 was
                        // requested.
                        lifetime.ApplicationStarted.Register(() =>
                        {
                            LogBoundAddresses(host);
                        });

                        if (IsApiOnlyMode)
                        {
                            // Fire-and-forget timer that waits 30 seconds, or less if the host
                            // starts stopping and cancels the delay. Either way it then calls
                            // StopApplication, so Run returns and Main exits with code 0.
                            _ = Task.Run(async () =>
                            {
                                Log.Warning("API ONLY MODE: Service will stop in 30 seconds.");
                                EnqueueDebug("API ONLY MODE: Service will stop in 30 seconds.");
                                try
                                {
                                    await Task.Delay(TimeSpan.FromSeconds(30), lifetime.ApplicationStopping);
                                }
                                catch (TaskCanceledException)
                                {
                                    // Ignore cancellation
                                }

                                Log.Warning("API ONLY MODE: Requesting shutdown.");
                                EnqueueDebug("API ONLY MODE: Requesting shutdown.");
                                lifetime.StopApplication();
                            });
                        }

                        // Blocks until the host shuts down. An exception thrown while starting or
                        // running lands in the catch below and triggers a fresh build, until three
                        // attempts have been used.
                        host.Run();

                        Log.Information("Agent process ended gracefully.");
                        // This flush and the one in finally both run on a graceful exit. The
                        // buffer is not cleared, so the second Event Viewer entry contains the
                        // first entry's messages again, followed by its own marker.
                        FlushDebugToEventViewer("Service ended gracefully.");

                        return 0;
                    }
                    catch (Exception ex)
                    {
                        // Catches every exception from building or running, including an
                        // unparsable AGENT_PORT or a missing BaseUrl in CheckApiOnlyMode, so the
                        // loop moves on to the next attempt instead of ending Main.
                        Log.Error(ex, "Attempt {0} failed in CyraVan agent due to: {1}. Retrying...", attempt, ex.Message);
                        EnqueueDebug($"Attempt {attempt} failed in CyraVan agent due to: {ex.Message}\n{ex.StackTrace}\nRetrying...");
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only when the logging inside the inner catch itself throws, because the
                // inner catch handles every exception from build and run.
                Log.Fatal(ex, "CyraVan agent terminated unexpectedly");
                EnqueueDebug($"CyraVan agent terminated unexpectedly: {ex.Message}\n{ex.StackTrace}");
                EnqueueDebug("Service crashed before complete startup.");
                return 1;
            }
            finally
            {
                // Runs after return 0, after return 1 and when the loop is exhausted alike, so
                // buffered messages and file sinks are flushed on each exit path.
                FlushDebugToEventViewer("Closing and flushing Log in finally.");
                Log.CloseAndFlush();
            }

            // Reached only when all three attempts threw.
            return 1;
        }

        public static IHostBuilder CreateHostBuilder(string rootPath, string[] args)
        {
            // An unset or empty AGENT_PORT selects port 0, and "5001" selects 5001. A non-numeric
            // value makes int.Parse throw, which fails this build attempt in Main.
            var port = Environment.GetEnvironmentVariable("AGENT_PORT") is { Length: > 0 } value
                ? int.Parse(value)
                : 0;

            var portDescription = port != 0 ? $"port {port}" : "an operating-system-assigned port";

            Log.Information("Starting AgentApi on {PortDescription}...", portDescription);
            EnqueueDebug($"Starting AgentApi on {portDescription}...");

            var hostBuilder = Host.CreateDefaultBuilder(args)
               .ConfigureWebHostDefaults(webBuilder =>
               {
                   // Kestrel binds only to the IPv4 loopback address, so the API is reachable from
                   // the local machine alone.
                   webBuilder
                       .UseKestrel(options => options.Listen(IPAddress.Parse("127.0.0.1"), port))
                       .UseContentRoot(Directory.GetCurrentDirectory())
                       .UseWebRoot(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot"))
                       .ConfigureServices(services =>
                       {
                           // An empty Key is how a credential is deleted; the DTOs' non-nullable strings must not make it required.
                           services.AddControllers(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true).AddNewtonsoftJson();
                           services.AddCors();
                       })
                       .Configure(app =>
                       {
                           // With an empty RequestPath, wwwroot/index.html is served as
                           // /index.html. This middleware sits before routing, so an existing file
                           // answers before any controller route with the same path is tried.
                           app.UseStaticFiles(new StaticFileOptions
                           {
                               FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(
                                   Path.Combine(Directory.GetCurrentDirectory(), "wwwroot")),
                               RequestPath = ""
                           });

                           app.UseRouting();

                           // Enabling CORS policy for local (loopback) origins
                           app.UseCors(builder =>
                           {
                               builder.SetIsOriginAllowed(origin => Uri.TryCreate(origin, UriKind.Absolute, out var originUri) && originUri.IsLoopback)
                                      .AllowAnyMethod()
                                      .AllowAnyHeader();
                           });

                           app.UseAuthorization();
                           app.UseEndpoints(endpoints =>
                           {
                               endpoints.MapControllers();
                           });

                           // The dashboard relies on the Hangfire services, which are registered
                           // only outside API-only mode, so the same flag gates both.
                           if(!IsApiOnlyMode)
                                app.UseHangfireDashboard();
                       });
               })
                .UseContentRoot(rootPath)
                .UseSerilog((context, services, configuration) =>
                {
                    // Replaces the bootstrap logger with one built from configuration and DI, plus
                    // two file sinks under LogsDirectory named Organization-AgentName. For org1
                    // and agent a1 the text log is org1-a1-log-.txt, with daily rolling inserting
                    // the date before the extension. A missing key contributes an empty string,
                    // giving names like -a1-log-.txt. Each sink keeps ten files; with
                    // rollOnFileSizeLimit false, a file that reaches 1 GB takes no more events
                    // until the next day's file starts.
                    configuration
                    .ReadFrom.Configuration(context.Configuration)
                    .ReadFrom.Services(services)
                    .Enrich.FromLogContext()
                    .Enrich.WithProperty("Component", "Agent")
                    .WriteTo.File(
                       Path.Combine(LogsDirectory, context.Configuration["CyraVan:Api:Organization"] + "-" + context.Configuration["CyraVan:AgentName"] + "-log-.txt"),
                       shared: true, // To have no restriction if polybase is installed.
                       fileSizeLimitBytes: 1073741824, // 1 GB file limit
                       rollingInterval: RollingInterval.Day,
                       rollOnFileSizeLimit: false,
                       retainedFileCountLimit: 10,     // Keeps up to 10 rolling files.
                       outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} {SourceContext} [{Level}] {Message:lj}{NewLine}{Exception}"
                    )
                    .WriteTo.File(
                       new JsonFormatter(renderMessage: true),
                       Path.Combine(LogsDirectory, context.Configuration["CyraVan:Api:Organization"] + "-" + context.Configuration["CyraVan:AgentName"] + "-machine-log-.jsonl"),
                       shared: true, // To have no restriction if polybase is installed.
                       fileSizeLimitBytes: 1073741824, // 1 GB file limit
                       rollingInterval: RollingInterval.Day,
                       rollOnFileSizeLimit: false,
                       retainedFileCountLimit: 10     // Keeps up to 10 rolling files.
                    );

                    bool isSystemd = false;
                    // Console output is added only when DOTNET_RUNNING_IN_CONTAINER is exactly
                    // "true".
                    if (isSystemd || Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
                    {
                        configuration.WriteTo.Console();
                    }

                })
               .ConfigureHostConfiguration(hostConfig => hostConfig.AddCommandLine(args))
               .ConfigureServices(static (hostContext, services) =>
               {
                   // https://learn.microsoft.com/en-us/sql/connect/ado-net/sql/sql-server-integration-best-practices?view=sql-server-ver16#sqlconnection
                   // https://devblogs.microsoft.com/azure-sql/connection-strings-app-name-sqlclient/
                   hostContext.Configuration.UseAppIdentity("CyraVan Agent");
                   
                   //HARDENING: Create the provider instance to share with the handler
                   var apiKeyProvider = new Alnorel.CyraVan.Agent.Services.ApiKeyProvider();
                   // An API key already present in configuration is loaded into the shared
                   // provider first. CheckApiOnlyMode may rotate it again with a key read from the
                   // credential store.
                   if (!string.IsNullOrWhiteSpace(hostContext.Configuration["CyraVan:Api:ApiKey"]))
                       apiKeyProvider.Rotate(hostContext.Configuration["CyraVan:Api:ApiKey"]);

                   // The licence check runs here, before Hangfire, Worker and Telegraf are registered.
                   ICredentialService z = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? new WindowsCredentialService()
                    : new LinuxCredentialService();

                   // ConfigureServices is synchronous, so the async check is blocked on here. When
                   // every probe times out, this can hold Build for many minutes of timeouts and
                   // backoff. The API-only branches below read the flag this call sets, so it must
                   // come first.
                   CheckApiOnlyMode(hostContext, z, apiKeyProvider).GetAwaiter().GetResult();

                   services.AddSingleton<ICredentialService>(z);

                   // Register the shared key manager instance
                   services.AddSingleton<Alnorel.CyraVan.Agent.Services.IApiKeyProvider>(apiKeyProvider);
                   
                   // Register the handler in DI
                   services.AddTransient<Alnorel.CyraVan.Agent.Services.ApiKeyHandler>();

                   services.AddHostedService<Worker>();
                   services.AddHostedService<BackgroundCommandService>();

                   services.AddSingleton<ApiProxyService>();
                   services.AddSingleton<TelegrafService>();
                   services.AddSingleton<AgentService>();
                   services.AddSingleton<QueryPlanService>();
                   services.AddSingleton<RunningQueriesService>();
                   services.AddSingleton<Alnorel.CyraVan.Agent.Handlers.AgentHubCommandHandler>();

                   services.AddHttpClient("api", configure =>
                   {
                       // This runs when a client is created, after the licence check, so it sees
                       // values CheckApiOnlyMode wrote into configuration. A missing BaseUrl makes
                       // the Uri constructor throw at that point.
                       configure.BaseAddress = new Uri(hostContext.Configuration["CyraVan:Api:BaseUrl"]);

                       string organization = hostContext.Configuration["CyraVan:Api:Organization"];
                       string apiKey = hostContext.Configuration["CyraVan:Api:ApiKey"];
                       string licenseKey = hostContext.Configuration["CyraVan:Api:LicenseKey"];

                       // Basic credentials are set only when no API key is configured.
                       // Organization org1 with licence L gives "org1:L", sent as "Basic
                       // b3JnMTpM". With an API key present, no Authorization header is set here.
                       if (string.IsNullOrWhiteSpace(apiKey))
                       {
                           string credentials = $"{organization}:{licenseKey}";
                           string encoded = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(credentials));
                           configure.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", encoded);
                       }
                   })
                   .ConfigurePrimaryHttpMessageHandler(() =>
                   {
                       var handler = new HttpClientHandler();

                       // Disable SSL verification for the API HTTP client when the configured
                       // backend is a local/loopback URL (e.g. local development).
                       var apiBaseUrl = hostContext.Configuration["CyraVan:Api:BaseUrl"] ?? "";
                       if (Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var apiUri) && apiUri.IsLoopback)
                       {
                           handler.ServerCertificateCustomValidationCallback =
                               HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                       }

                       return handler;
                   })
                   //HACK: HttpClient dosens't uses the DI handler (addTransient), so:
                   .AddHttpMessageHandler<Alnorel.CyraVan.Agent.Services.ApiKeyHandler>();

                   // In API-only mode, Windows also gets a Warning entry in the Application log
                   // naming the organization, besides the Serilog warning.
                   if (IsApiOnlyMode)
                   {
                       Log.Warning("***** API ONLY MODE *****");
                       EnqueueDebug("***** API ONLY MODE *****");

                       if ( RuntimeInformation.IsOSPlatform(OSPlatform.Windows) )
                           EventLog.WriteEntry("Application", $"License key for organization { hostContext.Configuration["CyraVan:Api:Organization"] } is not valid or expired, verify on CyraVan", EventLogEntryType.Warning, 777);
                   }

                   Log.Information("Log initialized");


                   // Skip Hangfire in API-only mode.
                   try
                   {
                       // The try keeps a Hangfire configuration error from failing the build: the
                       // error is logged and registration continues without the Hangfire services.
                       if (IsApiOnlyMode)
                       {
                           Log.Warning("Skipping hangfire in API only mode");
                           EnqueueDebug("Skipping hangfire in API only mode");
                           // Storage only, no server: Worker still schedules the emergency-shutdown job.
                           GlobalConfiguration.Configuration.UseInMemoryStorage();
                       }
                       else
                       {
                           // Jobs live in in-memory storage, so queued and scheduled jobs are lost
                           // whenever the process ends.
                           services.AddHangfire(config =>
                           {
                               config.UseInMemoryStorage();
                           });

                           // Simple Worker Service
                           services.AddHangfireServer();

                           Log.Information("Hangfire services configured successfully.");
                           EnqueueDebug("Hangfire services configured successfully.");
                       }
                   }
                   catch (Exception ex)
                   {
                       Log.Error(ex, "Failed to configure Hangfire");
                       EnqueueDebug($"Failed to configure Hangfire: {ex.Message}");
                   }

               });

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                hostBuilder.UseWindowsService(options =>
                {
                    options.ServiceName = "cyravan agent";
                });
                // This flush runs before Build, so it holds only the messages queued so far. The
                // licence-check messages are added later and first appear in the next flush,
                // because the buffer keeps growing.
                FlushDebugToEventViewer("Agent Started");
            }
            else
            {
                hostBuilder.UseSystemd();
            }

            return hostBuilder;
        }

        /// <summary>
        /// Check if we need to move in API only mode
        /// </summary>
        static async Task CheckApiOnlyMode(HostBuilderContext hostContext, ICredentialService credentialService, ApiKeyProvider apiKeyProvider)
        {
            // Values this method writes into config are seen by every later reader of the same
            // configuration, including the "api" HttpClient setup and the checks below.
            var config = hostContext.Configuration;

            var licenseKeyFromConfig = config["CyraVan:Api:LicenseKey"];
            EnqueueDebug($"CyraVan:Api:LicenseKey from config = '{(string.IsNullOrEmpty(licenseKeyFromConfig) ? "[empty]" : "[present]")}'");

            if (string.IsNullOrEmpty(licenseKeyFromConfig))
            {
                EnqueueDebug($"LicenseKey not passed from commandline, reading it from Windows/Linux credentials...");
                // For organization org1 the credential target is CyraVan_org1; a missing
                // organization leaves just the prefix.
                var targetFromCommandLine = "CyraVan_" + config["CyraVan:Api:Organization"];

                EnqueueDebug($"Reading credential from target = '{targetFromCommandLine}'");
                (string userNameFromCredential, string secretFromCredential, string schemeFromCredential) =
                    credentialService.ReadCredential(targetFromCommandLine);
                EnqueueDebug($"Credential read: username='{userNameFromCredential}', password='{(string.IsNullOrEmpty(secretFromCredential) ? "[empty]" : "[present]")}', scheme='{schemeFromCredential}'");

                // Use the password as license key.
                if (!string.IsNullOrEmpty(secretFromCredential))
                {
                    // Also save the password as license. It's up to appsettings.json to choose
                    // which one is actually used.
                    config["CyraVan:Api:LicenseKey"] = secretFromCredential;

                    // A credential stored with the ApiKey scheme is an API key:
                    // write it also into ApiKey and rotate the shared provider.
                    if (string.Equals(schemeFromCredential, "ApiKey", StringComparison.OrdinalIgnoreCase))
                    {
                        config["CyraVan:Api:ApiKey"] = secretFromCredential;
                        apiKeyProvider.Rotate(secretFromCredential);
                        EnqueueDebug($"Stored credential is an API key – will use X-Api-Key authentication.");
                    }
                }
                else
                {
                    // License is NOT specified in the command line and the saved
                    // credential cannot be read: enter API only mode.
                    IsApiOnlyMode = true;
                }
            }

            // Check connection with the back-end using the license.
            var baseUrl = config["CyraVan:Api:BaseUrl"];
            var agent = config["CyraVan:AgentName"];
            var organization = config["CyraVan:Api:Organization"];

            // Save the license in the XE credentials
            var uri = new Uri(baseUrl);
            var target = $"{uri.Scheme}://{organization}@{uri.Authority}/api/v1/configuration/xesmarttarget/{agent}";
            EnqueueDebug($"Reading credential from target = '{target}'");
            try
            {
                // Read and write share one try, so a credential-store failure is only logged and
                // never changes the API-only decision.
                var (XEtargetUserName, XEtargetPassword, XEtargetScheme) = credentialService.ReadCredential(target);
                var xeLicenseKey = config["CyraVan:Api:LicenseKey"] ?? "";
                // A key starting with qmk_ in any case expects the ApiKey scheme; any other key,
                // including an empty one, expects Basic.
                var xeExpectedScheme = xeLicenseKey.StartsWith("qmk_", StringComparison.OrdinalIgnoreCase) ? "ApiKey" : "Basic";

                // The credential is rewritten when the stored secret is empty, differs from the
                // current key, or was saved under a different scheme than expected; only a full
                // match leaves it untouched.
                if (string.IsNullOrEmpty(XEtargetPassword) || XEtargetPassword != xeLicenseKey ||
                    !string.Equals(XEtargetScheme, xeExpectedScheme, StringComparison.OrdinalIgnoreCase))
                {
                    credentialService.WriteCredential(target, organization, xeLicenseKey);
                    EnqueueDebug($"Updated XE Credentials (scheme={xeExpectedScheme})");
                }
                else
                {
                    EnqueueDebug($"XE Credentials are already up to date (scheme={XEtargetScheme})");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error retrieving/updating XE credentials " + ex.Message);
                EnqueueDebug($"Error retrieving/updating XE credentials {ex.Message}");
            }

            // Check if the license is valid, so the agent can connect to the backend.
            if (!IsApiOnlyMode)
            {
                // Backoff delays in seconds (a random jitter is added to each).
                int[] backoffSeconds = { 5, 10, 20, 40, 60, 80, 100, 120, 140, 160, 180 };
                // Each array entry is both an attempt and a delay, so there are eleven attempts.
                // After failed attempt n the wait is backoffSeconds[n] plus up to 999 ms of
                // jitter: about 5 s after the first failure and about 160 s after the tenth. The
                // eleventh attempt is followed by no wait.
                int MAX_LICENSE_RETRIES = backoffSeconds.Length;
                var licenseKeyForCheck = config["CyraVan:Api:LicenseKey"];
                var agentName = config["CyraVan:AgentName"];
                string lastError = null;
                int attempt;

                for (attempt = 0; attempt < MAX_LICENSE_RETRIES; attempt++)
                {
                    bool licenseCheckCompleted = false;
                    try
                    {
                        EnqueueDebug($"License check attempt {attempt + 1}/{MAX_LICENSE_RETRIES}");

                        // Each attempt gets a fresh handler and client. The using declaration
                        // disposes the client, and with it the handler, at the end of every
                        // iteration, including when continue is taken.
                        var handler = new HttpClientHandler();

                        // Certificate checks are relaxed only for a local/loopback backend.
                        if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var checkUri) && checkUri.IsLoopback)
                        {
                            handler.ServerCertificateCustomValidationCallback =
                                HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                        }

                        using var httpClient = new HttpClient(handler)
                        {
                            BaseAddress = new Uri(baseUrl),
                            Timeout = TimeSpan.FromSeconds(30)
                        };

                        // The backend accepts either an X-Api-Key or an organization:license basic credential.
                        var apiKeyForCheck = config["CyraVan:Api:ApiKey"];
                        // The same rule as the "api" client applies: an API key sends X-Api-Key,
                        // otherwise organization:licence goes out as Basic.
                        if (!string.IsNullOrWhiteSpace(apiKeyForCheck))
                        {
                            httpClient.DefaultRequestHeaders.Add("X-Api-Key", apiKeyForCheck);
                            EnqueueDebug("License check using X-Api-Key authentication.");
                        }
                        else
                        {
                            var credentials = $"{organization}:{licenseKeyForCheck}";
                            var plainTextBytes = Encoding.ASCII.GetBytes(credentials);
                            var base64 = Convert.ToBase64String(plainTextBytes);
                            httpClient.DefaultRequestHeaders.Authorization =
                                new AuthenticationHeaderValue("Basic", base64);
                        }
                        httpClient.DefaultRequestHeaders.Add("User-Agent", "CyraVan-Agent");

                        // The probe requests this agent's own server record. IsSuccessStatusCode
                        // accepts any 2xx, and only that outcome keeps full mode.
                        var path = $"api/v1/servers/{agentName}";
                        var response = await httpClient.GetAsync(path);

                        if (!response.IsSuccessStatusCode)
                        {
                            // Retry on transient failures: HTTP 408, HTTP 429, HTTP 5xx.
                            // Do not retry auth/permission failures (e.g. wrong license in a clean VM).
                            if (IsTransientLicenseResponse(response.StatusCode))
                            {
                                Log.Warning("License check received transient response {StatusCode}, retry {Attempt}/{MaxAttempts}",
                                    response.StatusCode, attempt + 1, MAX_LICENSE_RETRIES);
                                EnqueueDebug($"License check received transient response {response.StatusCode}, retry {attempt + 1}/{MAX_LICENSE_RETRIES}");
                                // continue still runs the finally, and licenseCheckCompleted is
                                // still false there, so the backoff delay applies before the next
                                // attempt.
                                continue;
                            }

                            Log.Warning($"LICENSE NOT VALID (Response: {response.StatusCode}), switching to API-ONLY mode");
                            EnqueueDebug($"LICENSE NOT VALID (Response: {response.StatusCode}), switching to API-ONLY mode");
                            IsApiOnlyMode = true;
                            licenseCheckCompleted = true;
                            break;
                        }
                        else
                        {
                            Log.Information("License check succeeded with status 200 OK");
                            EnqueueDebug("License check succeeded with status 200 OK");
                            licenseCheckCompleted = true;
                            break;
                        }
                    }
                    catch (SocketException socketEx) when (socketEx.ErrorCode == 11001)
                    {
                        Log.Warning($"DNS resolution failed (SocketException 11001): {socketEx.Message}, retry {attempt + 1}/{MAX_LICENSE_RETRIES}");
                        EnqueueDebug($"DNS resolution failed (SocketException 11001): {socketEx.Message}, retry {attempt + 1}/{MAX_LICENSE_RETRIES}");
                        lastError = socketEx.Message;
                        // continue to finally → apply backoff delay
                    }
                    catch (HttpRequestException httpEx)
                    {
                        Log.Warning($"HTTP request failed: {httpEx.Message}, retry {attempt + 1}/{MAX_LICENSE_RETRIES}");
                        EnqueueDebug($"HTTP request failed: {httpEx.Message}, retry {attempt + 1}/{MAX_LICENSE_RETRIES}");
                        lastError = httpEx.Message;
                        // continue to finally → apply backoff delay
                    }
                    catch (TaskCanceledException tce)
                    {
                        Log.Warning($"Request timed out: {tce.Message}, retry {attempt + 1}/{MAX_LICENSE_RETRIES}");
                        EnqueueDebug($"Request timed out: {tce.Message}, retry {attempt + 1}/{MAX_LICENSE_RETRIES}");
                        lastError = tce.Message;
                        // continue to finally → apply backoff delay
                    }
                    catch (Exception e)
                    {
                        Log.Warning(e, $"Unexpected exception during license check: {e.Message}, retry {attempt + 1}/{MAX_LICENSE_RETRIES}");
                        EnqueueDebug($"Unexpected exception during license check: {e.Message}, retry {attempt + 1}/{MAX_LICENSE_RETRIES}");
                        lastError = e.Message;
                        // continue to finally → apply backoff delay
                    }
                    finally
                    {
                        // No wait is added after a decided outcome or after the final attempt, so
                        // the method returns as soon as the result is known.
                        if (!licenseCheckCompleted && attempt < MAX_LICENSE_RETRIES - 1)
                        {
                            await ApplyBackoffDelay(attempt, backoffSeconds);
                        }
                    }
                }

                // If we reach here without success, entire retry loop exhausted
                if (attempt >= MAX_LICENSE_RETRIES)
                {
                    Log.Error("Could not reach the backend after all retries (last error: {LastError}), entering API-ONLY mode", lastError ?? "unknown");
                    EnqueueDebug($"Could not reach the backend after all retries (last error: {lastError ?? "unknown"}), entering API-ONLY mode");
                    IsApiOnlyMode = true;
                }
            }
            else
            {
                // Reached when the key was in neither the configuration nor the credential store,
                // so no probe is made.
                EnqueueDebug($"License {(string.IsNullOrEmpty(config["CyraVan:Api:LicenseKey"]) ? "[empty]" : "[present]")} is wrong");
            }
        }

        static async Task ApplyBackoffDelay(int attempt, int[] backoffSeconds)
        {
            // attempt is used directly as an index; the only caller passes values from 0 up to
            // Length - 2.
            int delaySeconds = backoffSeconds[attempt];
            // Random.Shared can be used from any thread. The 0 to 999 ms jitter keeps agents that
            // started together from retrying at the same instant.
            var jitter = TimeSpan.FromMilliseconds(Random.Shared.Next(0, 1000));
            var totalDelay = TimeSpan.FromSeconds(delaySeconds) + jitter;
            Log.Information("Waiting {Delay} before next attempt...", totalDelay);
            EnqueueDebug($"Waiting {totalDelay.TotalSeconds:F3} seconds before next attempt...");
            await Task.Delay(totalDelay);
        }

        static bool IsTransientLicenseResponse(HttpStatusCode statusCode)
        {
            // 408, 429 and every status from 500 up count as transient; 500 and 503 are retried,
            // while 400, 401, 403 and 404 are not.
            return statusCode == HttpStatusCode.RequestTimeout
                || statusCode == HttpStatusCode.TooManyRequests
                || (int)statusCode >= 500;
        }

        static void LogBoundAddresses(IHost host)
        {
            // Features.Get returns null when the server lacks the feature, so both a null feature
            // and an empty address list lead to the warning. With port 0 the reported address
            // carries the port the OS chose.
            var addressesFeature = host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>();
            var addresses = addressesFeature?.Addresses;

            if (addresses == null || addresses.Count == 0)
            {
                Log.Warning("AgentApi started, but no bound address was reported by Kestrel.");
                EnqueueDebug("AgentApi started, but no bound address was reported by Kestrel.");
                return;
            }

            var joinedAddresses = string.Join(", ", addresses);

            Log.Information("AgentApi is listening on {Addresses}.", joinedAddresses);
            EnqueueDebug($"AgentApi is listening on {joinedAddresses}.");
        }

        static async Task<(bool resolved, string message)> TryResolveDnsAsync(string hostname)
        {
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(hostname);
                return (addresses != null && addresses.Length > 0, null);
            }
            catch (SocketException ex)
            {
                return (false, $"DNS resolution failed: {ex.Message} (Error code: {ex.ErrorCode})");
            }
            catch (Exception ex)
            {
                return (false, $"DNS resolution failed: {ex.Message}");
            }
        }

        // ── EventLog helpers (Windows only) ─────────────────────────────

        /// <summary>
        /// Adds a single debug/trace message to the in-memory buffer
        /// that will be flushed to the Event Viewer.
        /// Also emits the message as a Serilog Debug event.
        /// </summary>
        static void EnqueueDebug(string message)
        {
            // Each message is timestamped in local time when it is queued, not when it is flushed,
            // so the Event Viewer entry shows when each step happened. Calls made before Main
            // assigns Log.Logger go to Serilog's default logger, which discards them.
            debugBuffer.Add($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
            Log.Debug(message);
        }

        /// <summary>
        /// Writes every buffered debug message as one Information entry
        /// in the Application event log, source "cyravan agent".
        /// No-op on non-Windows platforms.
        /// </summary>
        static void FlushDebugToEventViewer(string finalInfo)
        {
            // On other platforms the buffer keeps growing but is never written anywhere.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return;

            try
            {
                // The marker goes into the buffer itself, so it also appears in every later flush.
                debugBuffer.Add("--- " + finalInfo + " ---");
                var payload = string.Join(Environment.NewLine, debugBuffer);

                // Creating an event source needs elevated rights. If creation is refused, the
                // payload is written once as a Warning with the source name "Application" instead,
                // and the method returns.
                if (!EventLog.SourceExists("cyravan agent"))
                {
                    try
                    {
                        EventLog.CreateEventSource(
                            "cyravan agent",
                            "Application"
                        );
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Fallback: use a generic existing source to avoid SecurityException
                        Log.Warning("Insufficient permissions to create event source 'cyravan agent' Falling back to default source.");
                        EventLog.WriteEntry("Application", "[CyraVanAgent] " + payload, EventLogEntryType.Warning, 777);
                        return;
                    }
                }

                // Argument tag documented here https://learn.microsoft.com/en-us/dotnet/api/system.diagnostics.eventlog.writeentry?view=net-10.0
                EventLog.WriteEntry(
                    "cyravan agent",
                    payload,
                    EventLogEntryType.Information,
                    777);

            }
            catch (UnauthorizedAccessException)
            {
                Log.Warning("Failed to log to Event Viewer due to insufficient permissions.");
            }
            catch (Exception ex)
            {
                Log.Warning("Unexpected error while logging to Event Viewer: " + ex.Message);
            }
        }
    }
}
