/*
 * Checks and installs the runtime prerequisites, then keeps the auto-updater service and the
 * prefixed services in the expected state. .NET Framework 4.8 and the .NET 10 shared runtimes are
 * checked first, and the bundled installers in the setup folder run only when something is
 * missing. The auto-updater service is created or reconfigured with sc.exe, and all services
 * sharing the name prefix can be stopped, started or deleted, along with leftover updater files.
 * Child processes go through RunProcess or the PowerShell helper. Every message goes through
 * PrintAndLog, whose ErrorCount is the one state shared across calls. Most failures are logged
 * rather than thrown, so callers read ErrorCount at the end to judge the run.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace PostSetup
{
    /// <summary>
    /// Post-setup steps for the cyravan services. Every message logged at Error level or above
    /// raises ErrorCount, which Main turns into the process exit code.
    /// </summary>
    public class PostSetupManager
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raised only by PrintAndLog for Error and Fatal messages and never reset, so it adds up
        /// over every method called on one instance; for example, the install command runs four of
        /// them in turn.
        /// </summary>
        internal int ErrorCount { get; private set; }

        // Installers
        private const string NET48Installer = @"setup\ndp48-web.exe";
        /// <summary>
        /// Used in log text and in the GetMissingRuntimes match ("Microsoft.NETCore.App 10."), so
        /// it must agree with the version of the two installer files below.
        /// </summary>
        private const string DotNetMajorVersion = "10";
        /// <summary>
        /// Resolved against the executable's folder by RunInstaller; a missing file is logged as an
        /// error and no installer runs.
        /// </summary>
        private const string AspNetCoreInstaller = @"setup\aspnetcore-runtime-10-win-x64.exe";
        private const string DotNetRuntimeInstaller = @"setup\dotnet-runtime-10-win-x64.exe";

        // Installer exit codes meaning success, but a restart is needed
        private const int ERROR_SUCCESS_REBOOT_INITIATED = 1641;
        /// <summary>
        /// RunInstaller counts both of these like exit code 0: the installers get /norestart, so
        /// any pending reboot is left to the user and is not an error.
        /// </summary>
        private const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;

        // dotnet host used to list the installed runtimes
        private static readonly string DotNetExe = Path.Combine(
            Environment.GetEnvironmentVariable("ProgramW6432")
                ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "dotnet", "dotnet.exe");

        // Files checked/deleted whenever cyravanupdater.exe is found
        private const string UpdaterExe = "cyravanupdater.exe";
        /// <summary>
        /// File names deleted only from folders where the updater executable itself is found;
        /// File.Delete ignores names that are absent, so only locked or denied files produce
        /// warnings.
        /// </summary>
        private static readonly string[] UpdaterFiles =
        {
            UpdaterExe,
            UpdaterExe + ".nlog",
            "NLog.dll",
            "AutoUpdater.NET.dll",
            "CommandLine.dll"
        };

        /// <summary>
        /// Runs in a fixed order: Framework 4.8, then the updater service, then the .NET runtimes.
        /// A failure in one step is logged and the later steps still run.
        /// </summary>
        public void CheckAndInstallAll()
        {
            PrintAndLog("Checking prerequisites...");

            // A missing registry key, a value that is not an int, or a read failure all return
            // false here, so in those cases the installer is run.
            if (!IsNet48Installed())
            {
                PrintAndLog(".NET Framework 4.8 is not installed. Installing...");
                // /q runs the installer silently; /norestart defers any reboot, which comes back
                // as 3010 and is counted as success.
                RunInstaller(NET48Installer, "/q /norestart", ".NET Framework 4.8");
            }
            else
            {
                PrintAndLog(".NET Framework 4.8 is already installed.");
            }

            // Runs whether or not the Framework install succeeded; its own failures are logged as
            // errors inside it.
            EnsureAutoUpdaterService();

            // Holds the names of the frameworks the dotnet host does not list for major version
            // 10. For example, ["Microsoft.AspNetCore.App"] when only the base runtime is present.
            var missingRuntimes = GetMissingRuntimes();
            if (missingRuntimes.Count > 0)
            {
                PrintAndLog("Missing .NET " + DotNetMajorVersion + " runtimes: " + string.Join(", ", missingRuntimes)
                    + ". Installing ASP.NET Core and .NET runtimes...");
                // Both installers run whenever either runtime is missing, because the list is only
                // used to decide, not to choose which installer to run.
                RunInstaller(AspNetCoreInstaller, "/install /norestart /quiet", "ASP.NET Core " + DotNetMajorVersion + " runtime");
                RunInstaller(DotNetRuntimeInstaller, "/install /norestart /quiet", ".NET " + DotNetMajorVersion + " runtime");

                // Asks the dotnet host again, so success is judged by what is actually installed
                // rather than by the installer exit codes alone.
                missingRuntimes = GetMissingRuntimes();
                if (missingRuntimes.Count > 0)
                {
                    // Logged at Error, so ErrorCount rises and Main returns exit code 1.
                    PrintAndLog("[ERROR] .NET " + DotNetMajorVersion + " runtimes still missing after running their installers: "
                        + string.Join(", ", missingRuntimes), NLog.LogLevel.Error);
                    return;
                }
            }
            else
            {
                PrintAndLog(".NET " + DotNetMajorVersion + " runtime is already installed.");
            }
        }

        /// <summary>
        /// Makes sure the 'cyravanAutoUpdater' service exists, is configured to check the right update channel
        /// (binPath--Url), and uses the LocalSystem account. Created on demand when it is missing.
        /// </summary>
        private void EnsureAutoUpdaterService()
        {
            try
            {
                // The folder of the running executable; the kick-starter executable is expected
                // beside it.
                var installDir = AppDomain.CurrentDomain.BaseDirectory;
                var kickStarterPath = Path.Combine(installDir, "AutoUpdaterKickStarter.exe");
                // The inner quotes are written as backslash-quote so they survive inside the outer
                // quotes of sc.exe's binPath= argument, giving e.g.
                // \"C:\App\AutoUpdaterKickStarter.exe\" --Url followed by the channel address.
                var binPath = "\\\"" + kickStarterPath + "\\\" --Url " + SharedUpdateChannel.VersionXmlUrl;

                // Matches the service name case-insensitively across all installed services; null
                // means the service must be created.
                var service = ServiceController.GetServices()
                    .FirstOrDefault(s => s.ServiceName.Equals("cyravanAutoUpdater", StringComparison.OrdinalIgnoreCase));

                if (service != null)
                using (service)
                {
                    // An existing service is only repaired and the method returns here, so the
                    // kick-starter file check below applies only when creating the service.
                    EnsureAutoUpdaterUrl(service, binPath, SharedUpdateChannel.VersionXmlUrl);
                    return;
                }

                // Checked before sc.exe create, so no service is registered pointing at a file
                // that is not there.
                if (!File.Exists(kickStarterPath))
                {
                    PrintAndLog("[ERROR] Cannot install 'cyravanAutoUpdater': '" + kickStarterPath + "' not found.", NLog.LogLevel.Error);
                    return;
                }

                PrintAndLog("Installing service 'cyravanAutoUpdater'...");

                // The && chain stops at the first failing sc.exe call, which RunServiceControl has
                // already logged. The failure settings restart the service 5000 ms after it fails,
                // and it is started straight away instead of waiting for the next boot.
                if (RunServiceControl("create \"cyravanAutoUpdater\" binPath= \"" + binPath + "\" start= auto obj= \"LocalSystem\" DisplayName= \"CyraVan Auto Updater\"")
                    && RunServiceControl("failure \"cyravanAutoUpdater\" reset= 0 actions= restart/5000")
                    && RunServiceControl("start \"cyravanAutoUpdater\""))
                {
                    PrintAndLog("Service 'cyravanAutoUpdater' installed.");
                }
            }
            catch (Exception ex)
            {
                // Also catches exceptions RunProcess throws when sc.exe cannot be started, and
                // timeouts from the restart in EnsureAutoUpdaterUrl.
                PrintAndLog("[ERROR] Installing 'cyravanAutoUpdater': " + ex.Message, NLog.LogLevel.Error);
            }
        }

        /// <summary>
        /// Makes sure an already installed auto updater service points to the right update channel and uses the
        /// LocalSystem account, which MSI updates need. In case of changes the service is reconfigured and, if it
        /// was running, restarted.
        /// </summary>
        private void EnsureAutoUpdaterUrl(ServiceController service, string binPath, string xmlUrl)
        {
            string installedBinPath;
            string installedAccount;
            // Reads the stored command line and account straight from the service's registry key.
            // A missing key or value becomes an empty string, which then counts as changed, so the
            // service is reconfigured.
            using (var serviceKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service.ServiceName))
            {
                installedBinPath = serviceKey?.GetValue("ImagePath") as string ?? string.Empty;
                installedAccount = serviceKey?.GetValue("ObjectName") as string ?? string.Empty;
            }

            // Only a substring test on "--Url " plus the address: the executable path inside
            // ImagePath is not compared.
            var urlChanged = !installedBinPath.Contains("--Url " + xmlUrl);
            // Compared case-insensitively against the exact text LocalSystem; any other stored
            // account name counts as a change.
            var accountChanged = !installedAccount.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase);

            if (!urlChanged && !accountChanged)
            {
                PrintAndLog("Service '" + service.ServiceName + "' already installed.");
                return;
            }

            if (urlChanged)
            {
                PrintAndLog("Service '" + service.ServiceName + "' already installed, setting update URL to " + xmlUrl + "...");
            }

            if (accountChanged)
            {
                PrintAndLog("Service '" + service.ServiceName + "' is running as '" + installedAccount + "' instead of LocalSystem"
                    + " (required to install MSI updates); fixing it...");
            }

            // The binPath is rewritten whenever either check differs, while obj= is added only
            // when the account differs, so a correct account is left untouched.
            var arguments = "config \"" + service.ServiceName + "\" binPath= \"" + binPath + "\""
                + (accountChanged ? " obj= \"LocalSystem\"" : string.Empty);

            // On failure the service is not restarted, so the old configuration keeps running.
            if (!RunServiceControl(arguments))
            {
                return; // error already logged
            }

            // Only a running service is restarted so it picks up the new binPath; a stopped one
            // stays stopped. If the 30 s wait times out, WaitForStatus throws and the caller's
            // catch logs an error.
            if (service.Status == ServiceControllerStatus.Running)
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                service.Start();
            }
        }

        #region Private methods

        private bool IsNet48Installed()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    if (key != null)
                    {
                        object releaseValue = key.GetValue("Release");
                        // Only a value read back as int is accepted; any other value type falls
                        // through to false.
                        if (releaseValue is int release)
                        {
                            // Any Release value at or above this threshold counts as installed.
                            return release >= 528040;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Warn level, so it does not raise ErrorCount; the method then returns false and
                // the installer is attempted.
                PrintAndLog("[WARNING] Could not check .NET 4.8 in registry: " + ex.Message, NLog.LogLevel.Warn);
            }
            return false;
        }

        /// <summary>
        /// Shared frameworks of the required .NET major version that the dotnet host does not list.
        /// </summary>
        private List<string> GetMissingRuntimes()
        {
            // Left empty when dotnet.exe is absent or the listing fails, which makes both
            // frameworks count as missing.
            string installedRuntimes = "";
            // DotNetExe prefers ProgramW6432 so that a 32-bit process still looks in the 64-bit
            // Program Files; it falls back to the process's own Program Files folder.
            if (File.Exists(DotNetExe))
            {
                try
                {
                    var psi = new ProcessStartInfo(DotNetExe, "--list-runtimes")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true
                    };
                    using (Process p = Process.Start(psi))
                    {
                        // Output is read to the end before WaitForExit so that a full output pipe
                        // cannot block the child while this process waits for it.
                        installedRuntimes = p.StandardOutput.ReadToEnd();
                        p.WaitForExit();
                    }
                }
                catch (Exception ex)
                {
                    PrintAndLog("[WARNING] Could not check .NET " + DotNetMajorVersion + ": " + ex.Message, NLog.LogLevel.Warn);
                }
            }

            // Each listed line looks like "Microsoft.AspNetCore.App 10.0.1 [path]". Requiring
            // name, space, "10." matches only major version 10, so an 8.0.x entry leaves the
            // framework reported missing.
            return new[] { "Microsoft.NETCore.App", "Microsoft.AspNetCore.App" }
                .Where(runtime => !installedRuntimes.Contains(runtime + " " + DotNetMajorVersion + "."))
                .ToList();
        }

        /// <summary>
        /// Never throws: a missing file, a failing exit code or a failure to start are all logged
        /// at Error, so ErrorCount rises.
        /// </summary>
        private void RunInstaller(string relativePath, string arguments, string displayName)
        {
            try
            {
                string installerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath);

                if (!File.Exists(installerPath))
                {
                    PrintAndLog("[ERROR] Cannot find " + displayName + " installer at " + installerPath, NLog.LogLevel.Error);
                    return;
                }

                // RunProcess already retries while the Windows Installer is busy (1618), so the
                // code seen here is the final one.
                int exitCode = RunProcess(installerPath, arguments);
                switch (exitCode)
                {
                    // Exit codes 0, 3010 and 1641 all count as installed; the last two mean a
                    // reboot is pending.
                    case 0:
                    case ERROR_SUCCESS_REBOOT_REQUIRED:
                    case ERROR_SUCCESS_REBOOT_INITIATED:
                        PrintAndLog(displayName + " installed.");
                        break;
                    default:
                        // Any other code lands here, including 1618 when all retries are used up.
                        PrintAndLog(string.Format("[ERROR] {0} installer failed with exit code {1}", displayName, exitCode), NLog.LogLevel.Error);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Reached when RunProcess cannot start the installer and rethrows.
                PrintAndLog("[ERROR] Installing " + displayName + ": " + ex.Message, NLog.LogLevel.Error);
            }
        }

        /// <summary>
        /// Returns true only for exit code 0, and logs the failing command with its code.
        /// Exceptions from RunProcess are not caught here and reach the caller.
        /// </summary>
        private bool RunServiceControl(string arguments)
        {
            int exitCode = RunProcess("sc.exe", arguments);
            if (exitCode != 0)
            {
                PrintAndLog(string.Format("[ERROR] 'sc.exe {0}' failed with exit code {1}", arguments, exitCode), NLog.LogLevel.Error);
            }
            return exitCode == 0;
        }

        /// <summary>
        /// Returns the exit code of the last run; if the process cannot be started, it logs the
        /// error and throws a wrapping exception.
        /// </summary>
        private int RunProcess(string fileName, string arguments)
        {
            try
            {
                var psi = new ProcessStartInfo { FileName = fileName, Arguments = arguments, UseShellExecute = false, CreateNoWindow = true };
                // Definite-assignment placeholder: the loop always runs at least once and
                // overwrites it.
                int exitCode = -1;

                // 1618: the Windows Installer service can only process one setup at a time
                const int maxAttempts = 10;
                // Up to 10 runs with 9 pauses of 15 s in between, so waiting on 1618 adds at most
                // about 135 s.
                for (int attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    using (Process process = Process.Start(psi))
                    {
                        process.WaitForExit();
                        exitCode = process.ExitCode;
                    }

                    PrintAndLog(string.Format("Process '{0}' exited with code {1}", fileName, exitCode));
                    // Any code other than 1618, or the tenth attempt, ends the loop. The warning
                    // below counts retries out of maxAttempts - 1, e.g. "Retry 1/9".
                    if (exitCode != 1618 || attempt == maxAttempts)
                    {
                        break;
                    }

                    PrintAndLog(string.Format("[WARNING] Another installation is in progress (1618). Retry {0}/{1} in 15s...", attempt, maxAttempts - 1), NLog.LogLevel.Warn);
                    Thread.Sleep(15000); // wait 15 secs
                }

                return exitCode;
            }
            catch (Exception ex)
            {
                // Written through the logger directly, not PrintAndLog, so ErrorCount does not
                // change here; the caller's catch usually logs an Error that does raise it.
                logger.Error(ex, "Failed to run process '" + fileName + "' with args '" + arguments + "'");
                throw new Exception("Failed to run process '" + fileName + "' with args '" + arguments + "': " + ex.Message, ex);
            }
        }

        #endregion Private methods

        #region Public methods

        /// <summary>
        /// Works in two passes: a stop request goes to every prefixed service, then each one is
        /// awaited. The services therefore stop side by side rather than one full wait at a time.
        /// Failed stop requests only warn; only the verify pass raises ErrorCount.
        /// </summary>
        public void StopServices()
        {
            PrintAndLog("Stopping Services...");

            try
            {
                // The name prefix match is case-insensitive; the list is taken once and reused by
                // both passes.
                var services = ServiceController.GetServices()
                    .Where(s => s.ServiceName.StartsWith("cyravan", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                foreach (var service in services)
                {
                    try
                    {
                        // Refresh replaces the status captured when the list was taken; services
                        // already stopped get no request.
                        service.Refresh();
                        if (service.Status == ServiceControllerStatus.Stopped)
                        {
                            continue;
                        }
                        PrintAndLog("Stopping service '" + service.ServiceName + "'...");
                        service.Stop();
                    }
                    catch (Exception ex)
                    {
                        PrintAndLog("[WARNING] Stop failed for '" + service.ServiceName + "': " + ex.Message, NLog.LogLevel.Warn);
                    }
                }

                bool allStopped = true;
                foreach (var service in services)
                {
                    try
                    {
                        service.Refresh();
                        // Only a stop in progress is awaited, for up to 120 s. A timeout throws
                        // and is reported by the catch below as an error.
                        if (service.Status == ServiceControllerStatus.StopPending)
                        {
                            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(120));
                        }
                        service.Refresh();
                        // Any state other than Stopped is an error, e.g. Running when the stop
                        // request failed in the first pass.
                        if (service.Status != ServiceControllerStatus.Stopped)
                        {
                            allStopped = false;
                            PrintAndLog(string.Format("[ERROR] Service '{0}' is {1} after stop attempt.", service.ServiceName, service.Status), NLog.LogLevel.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        allStopped = false;
                        PrintAndLog("[ERROR] Could not verify status for '" + service.ServiceName + "': " + ex.Message, NLog.LogLevel.Error);
                    }
                }

                if (allStopped)
                {
                    PrintAndLog("Services stopped.");
                }
                else
                {
                    // The caller's next steps still run; the logged error makes the exit code 1.
                    PrintAndLog("[ERROR] Not all cyravan services could be stopped. Continuing anyway.", NLog.LogLevel.Error);
                }
            }
            catch (Exception ex)
            {
                // Reached only when the service list itself cannot be read.
                PrintAndLog("[ERROR] Stopping services: " + ex.Message, NLog.LogLevel.Error);
            }
        }

        /// <summary>
        /// Mirrors StopServices: start requests go to every prefixed service first, then a second
        /// pass waits up to 120 s each and logs an error for any service not Running.
        /// </summary>
        public void StartServices()
        {
            PrintAndLog("Starting services...");
            try
            {
                var services = ServiceController.GetServices()
                    .Where(s => s.ServiceName.StartsWith("cyravan", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                foreach (var service in services)
                {
                    try
                    {
                        service.Refresh();
                        // Services already running are skipped and get no start request.
                        if (service.Status == ServiceControllerStatus.Running)
                        {
                            continue;
                        }
                        PrintAndLog("Starting service '" + service.ServiceName + "'...");
                        service.Start();
                    }
                    catch (Exception ex)
                    {
                        PrintAndLog("[WARNING] Start failed for '" + service.ServiceName + "': " + ex.Message, NLog.LogLevel.Warn);
                    }
                }

                bool allRunning = true;
                foreach (var service in services)
                {
                    try
                    {
                        service.Refresh();
                        // Only a start in progress is awaited; a service that failed to start in
                        // the first pass is checked straight away and reported.
                        if (service.Status == ServiceControllerStatus.StartPending)
                        {
                            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(120));
                        }
                        service.Refresh();
                        if (service.Status != ServiceControllerStatus.Running)
                        {
                            allRunning = false;
                            PrintAndLog(string.Format("[ERROR] Service '{0}' is {1} after start attempt.", service.ServiceName, service.Status), NLog.LogLevel.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        allRunning = false;
                        PrintAndLog("[ERROR] Could not verify status for '" + service.ServiceName + "': " + ex.Message, NLog.LogLevel.Error);
                    }
                }

                if (allRunning)
                {
                    PrintAndLog("Services started.");
                }
                else
                {
                    // Logged at Error, so ErrorCount rises and the run ends with exit code 1.
                    PrintAndLog("[ERROR] Not all cyravan services could be started.", NLog.LogLevel.Error);
                }
            }
            catch (Exception ex)
            {
                PrintAndLog("[ERROR] Starting services: " + ex.Message, NLog.LogLevel.Error);
            }
        }

        /// <summary>
        /// Stops every process with that name through PowerShell. SilentlyContinue means no
        /// matching process gives no error output, and the closing message is logged in either
        /// case.
        /// </summary>
        public void StopXESmartTarget()
        {
            PrintAndLog("Stopping XESmartTarget...");
            // Exceptions from ExecutePowerShellCommand are not caught here, so a failure to start
            // PowerShell ends the command in Main with exit code 2.
            ExecutePowerShellCommand("Get-Process 'xesmarttarget' -ErrorAction SilentlyContinue | Stop-Process");
            PrintAndLog("XESmartTarget stopped.");
        }

        public void Uninstall()
        {
            PrintAndLog("Starting uninstall...");
            // Deletes every service whose name starts with cyravan without stopping it first; a
            // running service is only marked for deletion.
            ExecutePowerShellCommand("(Get-WmiObject -Class Win32_Service | Where {$_.Name -like 'cyravan*'}) | % { $_.delete() | out-null }");
            PrintAndLog("Services uninstalled.");
            // Reached only if PowerShell started; otherwise the rethrown exception skips the
            // updater cleanup.
            RemoveUpdater();
        }

        /// <summary>
        /// Kills every running cyravanupdater.exe and deletes the updater files from its folder and from the
        /// temporary folders (%TEMP%, %WINDIR%\Temp, %WINDIR%\SystemTemp).
        /// </summary>
        private void RemoveUpdater()
        {
            // Base folders to search; folders of running updater processes are added at the front
            // below.
            var folders = new List<string>
            {
                Path.GetTempPath(),
                Environment.ExpandEnvironmentVariables(@"%SystemRoot%\Temp"),
                Environment.ExpandEnvironmentVariables(@"%SystemRoot%\SystemTemp")
            };

            // GetProcessesByName takes the name without ".exe", hence GetFileNameWithoutExtension.
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(UpdaterExe)))
            {
                using (process)
                {
                    try
                    {
                        // The folder is read before the kill, since the executable's path is read
                        // from the live process. If reading it throws, the process is still
                        // killed, but its folder is searched only if it is one of the temp
                        // folders.
                        folders.Insert(0, Path.GetDirectoryName(process.MainModule.FileName));
                    }
                    catch (Exception ex)
                    {
                        PrintAndLog(string.Format("[WARNING] Cannot read the path of {0} (PID {1}): {2}", UpdaterExe, process.Id, ex.Message), NLog.LogLevel.Warn);
                    }

                    try
                    {
                        PrintAndLog(string.Format("Stopping {0} (PID {1})...", UpdaterExe, process.Id));
                        // Kill is followed by a 30 s wait; a process still alive after that is
                        // logged as an error, and its files may then fail to delete.
                        process.Kill();
                        if (!process.WaitForExit(30000))
                        {
                            PrintAndLog(string.Format("[ERROR] {0} (PID {1}) did not exit", UpdaterExe, process.Id), NLog.LogLevel.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A process that exited on its own between listing and Kill throws here,
                        // but it is not reported, since HasExited is then true.
                        if (!process.HasExited)
                        {
                            PrintAndLog(string.Format("[ERROR] Stopping {0} (PID {1}): {2}", UpdaterExe, process.Id, ex.Message), NLog.LogLevel.Error);
                        }
                    }
                }
            }

            // Trimming the trailing backslash lets entries that differ only by that backslash
            // collapse, e.g. "C:\Windows\Temp\" from GetTempPath and "C:\Windows\Temp". The
            // comparison ignores case.
            foreach (var folder in folders.Select(f => f.TrimEnd('\\')).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Files are deleted only next to the updater executable, so common names such as
                // NLog.dll are left alone in other folders.
                if (!File.Exists(Path.Combine(folder, UpdaterExe)))
                {
                    continue;
                }

                PrintAndLog("Deleting " + UpdaterExe + " files from " + folder + "...");
                foreach (var file in UpdaterFiles)
                {
                    try
                    {
                        // Each delete is tried on its own, so one locked file does not stop the
                        // rest.
                        File.Delete(Path.Combine(folder, file));
                    }
                    catch (Exception ex)
                    {
                        PrintAndLog("[WARNING] Cannot delete " + Path.Combine(folder, file) + ": " + ex.Message, NLog.LogLevel.Warn);
                    }
                }
            }
        }

        #endregion Public methods

        #region Powershell

        /// <summary>
        /// The command is wrapped in double quotes after -Command, so the commands passed here use
        /// single quotes inside.
        /// </summary>
        private void ExecutePowerShellCommand(string command)
        {
            try
            {
                using (var process = Process.Start(new ProcessStartInfo
                {
                    FileName = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\system32\WindowsPowerShell\v1.0\powershell.exe"),
                    Arguments = "-Command \"" + command + "\"",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }))
                {
                    // Both streams are read to the end before waiting for exit, and all their text
                    // is logged.
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();

                    if (!string.IsNullOrEmpty(output))
                    {
                        PrintAndLog("PowerShell Output: " + output);
                    }
                    // The outcome is judged only by whether PowerShell starts: error-stream text
                    // is logged at Warn and does not raise ErrorCount.
                    if (!string.IsNullOrEmpty(error))
                    {
                        PrintAndLog("PowerShell Error: " + error, NLog.LogLevel.Warn);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged at Error, raising ErrorCount, then rethrown, so the caller's remaining
                // steps are skipped.
                PrintAndLog("[ERROR] Executing command '" + command + "': " + ex.Message, NLog.LogLevel.Error);
                logger.Error(ex, "Error executing PowerShell command '" + command + "'");
                throw;
            }
        }

        #endregion Powershell

        #region Helpers

        /// <summary>
        /// A null default stands in for Info, because a LogLevel instance cannot be a compile-time
        /// default parameter value.
        /// </summary>
        internal void PrintAndLog(string message, NLog.LogLevel level = null)
        {
            if (level == null)
            {
                level = NLog.LogLevel.Info;
            }
            // Error and Fatal both count; this is the only place ErrorCount rises.
            if (level >= NLog.LogLevel.Error)
            {
                ErrorCount++;
            }
            logger.Log(level, message);
            Console.WriteLine(message); // visible when this is run in a console window
        }

        #endregion Helpers
    }
}
