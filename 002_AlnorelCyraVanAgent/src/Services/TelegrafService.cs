/*
 * Keeps one external Telegraf process running with the configuration the API serves for this
 * agent. StartTelegrafAsync compares the API's configuration hash with the cached hash. When no
 * process exists, the process has exited or the hash differs, it stops the old process, downloads
 * the configuration, fills in path placeholders, writes it to a fresh temporary file and launches
 * the Telegraf executable in the directory above Program.ProgramPath. _telegrafProcess,
 * _cachedConfigHash and _currentTempConfigPath carry state between starts and StopTelegrafAsync,
 * which sends Ctrl+C or SIGINT, kills the process if it is still running after 15 seconds and
 * clears all three. 401 responses are counted across calls, and ten in a row disable further
 * starts.
 */
using Alnorel.CyraVan.API.DTO;
using Alnorel.CyraVan.Core;

using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Alnorel.CyraVan.Agent.Services;

public class TelegrafService(ILogger<TelegrafService> logger, IHttpClientFactory httpClientFactory, IConfiguration configuration, AgentService agentService)
{
    /// <summary>
    /// Cancellation token used to indicate that the service is stopping.
    /// </summary>
    private CancellationToken StoppingToken { get; set; }

    public Task TelegrafRunner { get; private set; }

    private readonly ILogger<TelegrafService> _logger = logger;
    private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
    private readonly IConfiguration _configuration = configuration;
    private readonly AgentService _agentService = agentService;

    /// <summary>
    /// Attempts per StartTelegrafAsync call for non-401 failures, each followed by a one-second
    /// pause.
    /// </summary>
    private int MAX_RETRY_COUNT = 5;

    /// <summary>
    /// Cached hash for the Telegraf configuration.
    /// </summary>
    private string _cachedConfigHash;

    /// <summary>
    /// Reference to the running Telegraf process.
    /// </summary>
    private Process _telegrafProcess;

    /// <summary>
    /// Path of the temporary Telegraf configuration file currently in use.
    /// </summary>
    private string _currentTempConfigPath;

    /// <summary>
    /// Number of consecutive 401 responses, counted across calls, after which starts are disabled.
    /// </summary>
    private const int APICONNECTION_MAX_ATTEMPTS = 10;

    /// <summary>
    /// Shared by the hash and configuration fetches, and any successful fetch resets it to 0; at 9,
    /// one more 401 reaches 10 and disables starts.
    /// </summary>
    private int _consecutive401s;

    /// <summary>
    /// Once set, StartTelegrafAsync returns false immediately; nothing here clears it, so it lasts
    /// for the life of this instance.
    /// </summary>
    private bool _disabledDueToUnauthorized;

    /// <summary>
    /// Windows console functions used only by sendCtrlC to deliver Ctrl+C to Telegraf's console.
    /// </summary>
    [DllImport("kernel32.dll")]
    internal static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);


    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool AttachConsole(uint dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool FreeConsole();

    [DllImport("kernel32.dll")]
    private static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate HandlerRoutine, bool Add);

    private delegate bool ConsoleCtrlDelegate(uint CtrlType);

    internal const int CTRL_C_EVENT = 0;

    /// <summary>
    /// Sends a Ctrl+C signal to the specified process.
    /// </summary>
    private bool sendCtrlC(Process p)
    {
        // A console control event reaches only processes attached to the same console, so the
        // agent detaches from its own console and attaches to Telegraf's, returning false if that
        // attach fails.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            FreeConsole();
            if (AttachConsole((uint)p.Id))
            {
                // Passing null with true makes this process ignore Ctrl+C, so the event sent to
                // every process on the shared console does not stop the agent as well.
                SetConsoleCtrlHandler(null, true);
                try
                {
                    // Process group 0 targets all processes attached to the current console, which
                    // after the attach is Telegraf's.
                    if (!GenerateConsoleCtrlEvent(CTRL_C_EVENT, 0))
                        return false;

                    // True only if Telegraf exits within 15 seconds.
                    return p.WaitForExit(15000);
                }
                finally
                {
                    // Runs on every path after a successful attach, restoring normal Ctrl+C
                    // handling and detaching again.
                    SetConsoleCtrlHandler(null, false);
                    FreeConsole();
                }
            }
            return false;
        }
        else
        {
            // Elsewhere, kill -2 sends SIGINT, and the kill helper is awaited before Telegraf gets
            // up to 15 seconds to exit. Any failure, such as no kill command being available, is
            // logged and reported as false.
            try
            {
                var killProc = Process.Start("kill", $"-2 {p.Id}");
                killProc?.WaitForExit();
                return p.WaitForExit(15000);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"SIGINT ERROR (PID {p.Id})");
                return false;
            }
        }
    }

    /// <summary>
    /// Deletes the current temporary Telegraf config file, if it exists.
    /// </summary>
    private void DeleteCurrentTempConfig()
    {
        if (string.IsNullOrEmpty(_currentTempConfigPath))
            return;

        try
        {
            if (File.Exists(_currentTempConfigPath))
            {
                File.Delete(_currentTempConfigPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to delete temporary configuration file: " + _currentTempConfigPath + ". Error: " + ex.Message);
        }
        finally
        {
            // The path is cleared even when the delete fails, so a file that could not be removed
            // is logged once and then forgotten.
            _currentTempConfigPath = null;
        }
    }

    /// <summary>
    /// Stops the Telegraf process if it is running.
    /// </summary>
    public async Task<(bool, string)> StopTelegrafAsync()
    {
        try
        {
            if (_telegrafProcess == null)
            {
                _logger.LogWarning("Telegraf process reference is null.");
            }
            else if (_telegrafProcess.HasExited)
            {
                _logger.LogWarning($"Telegraf process handle already exited with code {_telegrafProcess.ExitCode}.");
            }
            else
            {
                _logger.LogInformation($"Stopping Telegraf PID {_telegrafProcess.Id}");

                // The result of sendCtrlC is not used; the wait below decides. It returns at once
                // if the signal already ended the process, and otherwise Kill(true) ends the whole
                // process tree.
                sendCtrlC(_telegrafProcess);

                if (!_telegrafProcess.WaitForExit(15000))
                {
                    _logger.LogWarning("Telegraf did not exit gracefully, killing process.");
                    _telegrafProcess.Kill(true);
                    await _telegrafProcess.WaitForExitAsync();
                }
            }

            // State is reset in all three branches, so the next StartTelegrafAsync sees no process
            // and starts a new one. An exception skips this reset and returns false with its
            // message.
            _cachedConfigHash = "";
            _telegrafProcess = null;
            DeleteCurrentTempConfig();

            _logger.LogDebug("Telegraf stopped.");

            return (true, "Telegraf stopped.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while stopping the Telegraf process");
            return (false, "Error while stopping the Telegraf process: " + ex.Message);
        }
    }


    /// <summary>
    /// Starts the Telegraf process if it is not already running.
    /// </summary>
    public async Task<(bool, string)> StartTelegrafAsync()
    {
        if (_disabledDueToUnauthorized)
        {
            return (false, "Telegraf start disabled: configuration API returned 401 too many times (set-key necessary or organization likely deleted).");
        }

        // Only non-401 exceptions are retried, up to MAX_RETRY_COUNT times with a one-second
        // pause; a 401 returns at once and leaves the counter for later calls.
        int retryCount = 0;
        Exception lastException = null;
        while (retryCount < MAX_RETRY_COUNT && !StoppingToken.IsCancellationRequested)
        {
            try
            {
                // Try to retrieve config hash (may throw HttpRequestException for 401)
                string currentConfigHash;
                try
                {
                    // The hash is fetched first, and the full configuration is downloaded only
                    // inside the restart branch below.
                    currentConfigHash = await GetConfigHashAsync();
                    // Successful response resets 401 counter
                    _consecutive401s = 0;
                }
                catch (HttpRequestException httpEx) when (httpEx.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _consecutive401s++;
                    _logger.LogWarning($"401 Unauthorized while retrieving configuration hash. Attempt {_consecutive401s}/{APICONNECTION_MAX_ATTEMPTS}.");

                    if (_consecutive401s >= APICONNECTION_MAX_ATTEMPTS)
                    {
                        _disabledDueToUnauthorized = true;
                        _logger.LogError("Disabling Telegraf start attempts: received 401 Unauthorized too many times (set-key necessary or organization likely deleted).");

                        // Any running Telegraf is stopped too, so no process keeps running once
                        // starts are disabled.
                        await StopTelegrafAsync();

                        return (false, "Configuration unauthorized (401) for too long. Telegraf start disabled.");
                    }

                    return (false, "Got 401 Unauthorized while retrieving configuration hash.");
                }

                // Restarts when no process is tracked, the tracked one has exited, or the API's
                // hash differs from the one recorded at the last successful start.
                if (_telegrafProcess == null || _telegrafProcess.HasExited || _cachedConfigHash != currentConfigHash)
                {
                    if (_telegrafProcess != null && _telegrafProcess.HasExited)
                    {
                        _logger.LogWarning($"Telegraf process (PID {_telegrafProcess.Id}) exited unexpectedly with code {_telegrafProcess.ExitCode}.");
                    }

                    _logger.LogDebug("Detected that Telegraf is not running or configuration has changed. Proceeding to start/restart Telegraf.");

                    // If a process exists and is running, stop it first
                    if (_telegrafProcess != null && !_telegrafProcess.HasExited)
                    {
                        // A failed stop aborts the restart without retrying and leaves the old
                        // process tracked.
                        var stopResult = await StopTelegrafAsync();
                        if (!stopResult.Item1)
                        {
                            _logger.LogWarning("Failed to stop Telegraf process: " + stopResult.Item2);
                            return (false, stopResult.Item2);
                        }
                    }

                    // Retrieve configuration (may throw HttpRequestException for 401)
                    string config;
                    try
                    {
                        config = await GetConfigAsync();
                        // success resets 401 counter
                        _consecutive401s = 0;
                    }
                    catch (HttpRequestException httpEx) when (httpEx.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _consecutive401s++;
                        _logger.LogWarning($"401 Unauthorized while retrieving configuration. Attempt {_consecutive401s}/{APICONNECTION_MAX_ATTEMPTS}.");

                        // Uses the same counter and limit as the hash fetch, so 401s from either
                        // endpoint add up.
                        if (_consecutive401s >= APICONNECTION_MAX_ATTEMPTS)
                        {
                            _disabledDueToUnauthorized = true;
                            _logger.LogError("Disabling Telegraf start attempts: received 401 Unauthorized too many times (organization likely deleted).");

                            await StopTelegrafAsync();

                            return (false, "Configuration unauthorized (401) for too long. Telegraf start disabled.");
                        }

                        return (false, "401 Unauthorized while retrieving configuration.");
                    }
                    // Path placeholders are filled in before the text is written to disk, so
                    // Telegraf only ever reads the rewritten file.
                    config = FixXEPath(config);
                    config = FixTelegrafPath(config);

                    // Clean up any previous temporary configuration file
                    DeleteCurrentTempConfig();

                    // Create new temporary file for configuration
                    string tempFilePath = Path.GetTempFileName();

                    // Path.GetTempFileName has already created an empty file; this overwrites it
                    // with the configuration.
                    await File.WriteAllTextAsync(tempFilePath, config, default(CancellationToken));

                    // Recorded so the next stop or restart deletes this file.
                    _currentTempConfigPath = tempFilePath;

                    string configDirPath;

                    // On Windows the directory is config/local and elsewhere telegraf_config, each
                    // one level above Program.ProgramPath; with organization O1 and agent A1 the
                    // folder is named O1_A1.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        configDirPath = $"{Program.ProgramPath}/../config/local/{_configuration["CyraVan:Api:Organization"]}_{_configuration["CyraVan:AgentName"]}";
                    }
                    else
                    {
                        configDirPath = $"{Program.ProgramPath}/../telegraf_config/{_configuration["CyraVan:Api:Organization"]}_{_configuration["CyraVan:AgentName"]}";
                    }

                    // Created if missing; an existing directory and its files are kept.
                    Directory.CreateDirectory(configDirPath);

                    _logger.LogDebug("Config directory: " + configDirPath);

                    // Determine the executable path (Windows or Linux/macOS)                
                    string executablePath = Program.ProgramPath + "/../" + (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "telegraf.exe" : "telegraf");

                    _logger.LogDebug("Telegraf executable path: " + executablePath);

                    // Build arguments for Telegraf: use temp file.
                    string arguments = $"--config \"{tempFilePath}\" --config-directory \"{configDirPath}\"";

                    _logger.LogDebug("Telegraf arguments: " + arguments);

                    // Configure the process start information
                    var processStartInfo = new ProcessStartInfo
                    {
                        FileName = executablePath,
                        Arguments = arguments,
                        WorkingDirectory = Path.GetDirectoryName(executablePath),
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };

                    // Route Telegraf's outbound traffic through the same proxy the agent uses.
                    ApplyProxyEnv(processStartInfo);

                    // Use a new Process instance
                    var telegrafProcess = new Process
                    {
                        StartInfo = processStartInfo,
                        EnableRaisingEvents = true
                    };

                    // Attach event handlers for output and error streams
                    telegrafProcess.OutputDataReceived += (s, e) =>
                    {
                        // Null Data marks the end of the stream and empty lines carry nothing, so
                        // both are skipped; stdout lines are logged as information and stderr
                        // lines as warnings.
                        if (!string.IsNullOrEmpty(e.Data))
                            _logger.LogInformation("[telegraf] " + e.Data);
                    };

                    telegrafProcess.ErrorDataReceived += (s, e) =>
                    {
                        if (!string.IsNullOrEmpty(e.Data))
                            _logger.LogWarning("[telegraf] " + e.Data);
                    };

                    // Log when the process exits (even if StartTelegrafAsync already returned)
                    telegrafProcess.Exited += (s, e) =>
                    {
                        // Exited fires only because EnableRaisingEvents is set. Reading Id or
                        // ExitCode here can throw, and the catch turns that into a generic
                        // warning.
                        var p = s as Process;
                        try
                        {
                            _logger.LogWarning($"Telegraf process (PID {p?.Id}) exited with code {p?.ExitCode}.");
                        }
                        catch (Exception logEx)
                        {
                            _logger.LogWarning(logEx, "Telegraf process exited (unable to read exit details).");
                        }
                    };

                    // Start the process and verify that it started successfully
                    if (!telegrafProcess.Start())
                    {
                        // The exception reaches the catch below, so a failed launch uses up one
                        // retry attempt.
                        _logger.LogError("Failed to start Telegraf process: Process.Start returned false.");
                        throw new Exception("Process.Start returned false.");
                    }

                    // Asynchronous reading can only begin after Start; it feeds the handlers above
                    // and keeps Telegraf from blocking on full output pipes.
                    telegrafProcess.BeginOutputReadLine();
                    telegrafProcess.BeginErrorReadLine();

                    // Kept only once it runs, so a failed start leaves no process that never ran.
                    _telegrafProcess = telegrafProcess;

                    // The hash is cached only after a successful launch, so any earlier failure
                    // forces a relaunch on the next call.
                    _logger.LogDebug($"Telegraf process started successfully with PID: {_telegrafProcess.Id}");

                    // Update the cached configuration hash
                    _cachedConfigHash = currentConfigHash;

                    return (true, "Telegraf started successfully.");
                }
                else
                {
                    return (true, "Telegraf is already running with no changes in configuration.");
                }
            }
            catch (Exception ex)
            {
                lastException = ex;
                _logger.LogError(ex, "Error while trying to start or restart Telegraf.");
            }
            retryCount++;
            await Task.Delay(1000);
        }

        // After the last attempt, the final exception's message is returned; the generic text
        // appears only when no attempt ran, for example if cancellation was already requested.
        var errorMessage = lastException != null ? lastException.Message : "Failed to start Telegraf after multiple attempts.";
        return (false, errorMessage);
    }

    /// <summary>
    /// Fixes the XE Path to the XESmartTarget executable depending on the OS.
    /// </summary>
    private string FixXEPath(string config)
    {
        // On Windows the placeholder becomes XESmartTarget.exe in the parent directory of
        // Program.ProgramPath. Elsewhere it becomes ./XESmartTarget, relative to Telegraf's
        // working directory, the folder that holds its executable.
        if (config.Contains("__XEPathPlaceholder__"))
        {
            // Replace the placeholder dynamically using Program.ProgramPath
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Windows, point to the XESmartTarget executable
                config = config.Replace("__XEPathPlaceholder__", Path.Combine(Directory.GetParent(Program.ProgramPath).FullName) + "\\XESmartTarget.exe");
            }
            else
            {
                // Replace with a Unix-compatible relative path
                config = config.Replace("__XEPathPlaceholder__", "./XESmartTarget");
            }
        }

        // Only Linux rewrites the Windows-style log prefix to logs/xesmarttarget_; on macOS the
        // backslash form is left as is.
        if (config.Contains(@"..\logs\xesmarttarget_"))
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                config = config.Replace(@"..\logs\xesmarttarget_", "logs/xesmarttarget_");
            }
        }

        return config;
    }

    /// <summary>
    /// Exports the web proxy the agent uses for the API into the Telegraf process environment
    /// (<c>HTTPS_PROXY</c> / <c>HTTP_PROXY</c>). Only the proxy endpoint (scheme + host + port) is
    /// passed. When no proxy applies to the API address nothing is set.
    /// </summary>
    private void ApplyProxyEnv(ProcessStartInfo psi)
    {
        try
        {
            // A missing or blank BaseUrl sets nothing. A malformed one makes the Uri constructor
            // throw; the catch logs it, and Telegraf then starts without proxy variables.
            var baseUrl = _configuration["CyraVan:Api:BaseUrl"];

            if (string.IsNullOrWhiteSpace(baseUrl))
                return;

            Uri uri = new Uri(baseUrl);

            // HttpClient.DefaultProxy reflects the system or environment proxy settings; when the
            // API address is bypassed, Telegraf gets no proxy either.
            IWebProxy proxy = HttpClient.DefaultProxy;

            if (proxy is null || proxy.IsBypassed(uri))
                return;

            Uri proxyUri = proxy.GetProxy(uri);

            if (proxyUri is null)
                return;

            string proxyUrl = proxyUri.GetLeftPart(UriPartial.Authority);

            psi.Environment["HTTPS_PROXY"] = proxyUrl;
            psi.Environment["HTTP_PROXY"] = proxyUrl;

            _logger.LogInformation("Telegraf will use web proxy {Proxy} (from the system proxy, matching the agent).", proxyUrl);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not resolve the system proxy for Telegraf; starting it without an explicit proxy.");
        }
    }

    /// <summary>
    /// Replaces placeholders in the configuration with actual paths.
    /// </summary>
    private string FixTelegrafPath(string config)
    {
        // The placeholder is replaced by a whole logfile setting, not just a path. Blank
        // configuration values fall back to the CyraVan__Api__Organization and CyraVan__AgentName
        // environment variables, so organization O1 and agent A1 give logfile =
        // 'logs/telegraf_O1_A1.log'.
        if (config.Contains("__LogFilePath__"))
        {
            var organization = _configuration["CyraVan:Api:Organization"];
            var agentName = _configuration["CyraVan:AgentName"];

            if (string.IsNullOrWhiteSpace(organization))
                organization = Environment.GetEnvironmentVariable("CyraVan__Api__Organization");

            if (string.IsNullOrWhiteSpace(agentName))
                agentName = Environment.GetEnvironmentVariable("CyraVan__AgentName");

            config = config.Replace("__LogFilePath__", $"logfile = 'logs/telegraf_{organization}_{agentName}.log'");
        }

        return config;
    }

    /// <summary>
    /// Gets the Telegraf configuration from the API.
    /// </summary>
    public async Task<string> GetConfigAsync()
    {
        try
        {
            var httpClient = _httpClientFactory.CreateClient("api");
            httpClient.DefaultRequestHeaders.Add("User-Agent", OSUtil.GetUserAgent());

            // The agent name from AgentService selects which configuration the API returns.
            var agentInfo = _agentService.GetAgentStatus();

            HttpResponseMessage httpResponse = await httpClient.GetAsync($"api/v1/configuration/{agentInfo.Name}");

            if (!httpResponse.IsSuccessStatusCode)
            {
                var error = await httpResponse.Content.ReadAsStringAsync();
                _logger.LogError($"Error retrieving configuration. Status Code: {httpResponse.StatusCode}, Message: {error}");

                // Carrying the status code lets StartTelegrafAsync single out 401 responses; the
                // response body becomes the exception message.
                throw new HttpRequestException(error, null, httpResponse.StatusCode);
            }
            var config = await httpResponse.Content.ReadAsStringAsync();
            return config;
        }
        catch (Exception ex)
        {
            // Every failure, including the one thrown above, is logged here and rethrown unchanged
            // to the caller.
            _logger.LogError(ex, "Error on GetConfigAsync");
            throw;
        }
    }

    /// <summary>
    /// Follows the same request pattern as GetConfigAsync against the hash endpoint. The body is
    /// returned verbatim, and StartTelegrafAsync compares it with the cached value by plain string
    /// equality.
    /// </summary>
    public async Task<string> GetConfigHashAsync()
    {
        try
        {
            var httpClient = _httpClientFactory.CreateClient("api");
            httpClient.DefaultRequestHeaders.Add("User-Agent", OSUtil.GetUserAgent());

            var agentInfo = _agentService.GetAgentStatus();

            HttpResponseMessage httpResponse = await httpClient.GetAsync($"api/v1/configuration/hash/{agentInfo.Name}");

            if (!httpResponse.IsSuccessStatusCode)
            {
                var error = await httpResponse.Content.ReadAsStringAsync();
                _logger.LogError($"Error retrieving configuration hash. Status Code: {httpResponse.StatusCode}, Message: {error}");
                throw new HttpRequestException(error, null, httpResponse.StatusCode);
            }
            var hash = await httpResponse.Content.ReadAsStringAsync();
            return hash;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on GetConfigHashAsync");
            throw;
        }
    }
}
