/*
 * Picks the command from the first argument, runs it through one PostSetupManager, and turns the
 * outcome into an exit code. The static constructor first sets up NLog with a plain text log and a
 * daily JSON-lines log in a logs folder beside the executable. Before the run, the command's
 * registry value is set to a running marker; afterwards it is overwritten with the exit code, so
 * the same number is returned and recorded. The codes are 0 for a clean run, 1 when any error was
 * logged, 2 when an exception escaped, and 3 for an unknown argument, which writes no status.
 */
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using System;
using System.IO;

namespace PostSetup
{
    class Program
    {
        // Exit codes reported through the process exit code and the
        // HKLM\SOFTWARE\Alnorel\CyraVan\PostSetup registry key.
        private const int ExitSuccess = 0;
        /// <summary>
        /// ErrorCount above zero gives this code even though every step ran to completion.
        /// </summary>
        private const int ExitErrorsLogged = 1;
        /// <summary>
        /// An exception reached Main, so the rest of the command's steps were skipped.
        /// </summary>
        private const int ExitUnhandledException = 2;
        /// <summary>
        /// Returned before any status is written, so the registry keeps the previous values.
        /// </summary>
        private const int ExitInvalidArgument = 3;

        /// <summary>
        /// Read and written in the 64-bit registry view by WriteStatus, one DWORD value per command
        /// name.
        /// </summary>
        private const string StatusKeyPath = @"SOFTWARE\Alnorel\CyraVan\PostSetup";
        /// <summary>
        /// Stays in the registry if the process ends before WriteStatus records the final code.
        /// </summary>
        private const int StatusRunning = 0x103; // STILL_ACTIVE, there is no exit code yet

        /// <summary>
        /// Runs before Main, so logging is set up before any PostSetupManager is created;
        /// CreateDirectory does nothing when the folder already exists.
        /// </summary>
        static Program()
        {
            var logDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            Directory.CreateDirectory(logDir);

            // JSON Layout
            var jsonLayout = new JsonLayout
            {
                IncludeEventProperties = true,
                Attributes =
                        {
                            new JsonAttribute("Timestamp", "${date:format=o:universalTime=true}"),
                            new JsonAttribute("Level", "${level:uppercase=true}"),
                            new JsonAttribute("Component", "PostSetup"),
                            new JsonAttribute("Logger", "${logger}"),
                            new JsonAttribute("RenderedMessage", "${message}"),
                            new JsonAttribute("Exception", "${exception:format=tostring}")
                        }
            };

            // Both rules cover Info to Fatal, so Debug and Trace messages are dropped.
            var config = new LoggingConfiguration();

            // Plain-text log file (human readable)
            config.AddRule(LogLevel.Info, LogLevel.Fatal, new FileTarget("logfile")
            {
                FileName = System.IO.Path.Combine(logDir, "PostSetup.log"),
                Layout = "${longdate} | ${level:uppercase=true} | ${logger} | ${message}"
            });

            // JSON log file (one event per line, jsonl)
            config.AddRule(LogLevel.Info, LogLevel.Fatal, new FileTarget("jsonlogfile")
            {
                FileName = System.IO.Path.Combine(logDir, "PostSetup-${date:format=yyyyMMdd}.jsonl"),
                Layout = jsonLayout,
                MaxArchiveFiles = 10
            });

            LogManager.Configuration = config;
        }

        static int Main(string[] args)
        {
            Console.WriteLine("=== PostSetup starting ===");

            Action<PostSetupManager> task;
            // Matching ignores case and defaults to "default" when no argument is given; arguments
            // after the first are ignored.
            var command = args.Length > 0 ? args[0].ToLower() : "default";
            switch (command)
            {
                case "default":
                    task = pm => pm.CheckAndInstallAll();
                    break;
                case "stop":
                    task = pm => { pm.StopServices(); pm.StopXESmartTarget(); };
                    break;
                case "start":
                    task = pm => pm.StartServices();
                    break;
                case "uninstall":
                    task = pm => pm.Uninstall();
                    break;
                case "install":
                    // Services are stopped before the prerequisites are installed and started
                    // again afterwards, so nothing prefixed runs while the installers do.
                    task = pm =>
                    {
                        pm.StopServices();
                        pm.StopXESmartTarget();
                        pm.CheckAndInstallAll();
                        pm.StartServices();
                    };
                    break;
                default:
                    // Echoes the argument as typed, not lowercased.
                    Console.Error.WriteLine("[ERROR] Argument '" + args[0] + "' not recognized");
                    return ExitInvalidArgument;
            }

            // No manager exists yet, so a failed write goes to the error console instead of the
            // log.
            WriteStatus(null, command, StatusRunning);

            PostSetupManager manager = null;
            int exitCode;
            try
            {
                manager = new PostSetupManager();
                task(manager);
                // The exit code is taken from ErrorCount after the whole command has run.
                exitCode = manager.ErrorCount > 0 ? ExitErrorsLogged : ExitSuccess;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error in PostSetup: " + ex.Message);
                // manager is null only when the constructor threw; that error then reaches the
                // console only.
                manager?.PrintAndLog(string.Format("[ERROR] Unhandled exception: {0}", ex), NLog.LogLevel.Error);
                exitCode = ExitUnhandledException;
            }

            var resultMessage = string.Format("=== PostSetup '{0}' finished with exit code {1} ===", command, exitCode);
            if (manager != null)
            {
                // Logged at Warn for a non-zero code, so the summary itself does not raise
                // ErrorCount.
                manager.PrintAndLog(resultMessage, exitCode == ExitSuccess ? NLog.LogLevel.Info : NLog.LogLevel.Warn);
            }
            else
            {
                Console.WriteLine(resultMessage);
            }

            // A failed write here is only a warning and does not change the returned exit code.
            WriteStatus(manager, command, exitCode);
            return exitCode;
        }

        /// <summary>
        /// Records the exit code of the command in 64 bit registry view.
        /// </summary>
        private static void WriteStatus(PostSetupManager manager, string command, int exitCode)
        {
            try
            {
                // The 64-bit view makes a 32-bit process write the same key that 64-bit readers
                // see; CreateSubKey opens the key or creates it.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hklm.CreateSubKey(StatusKeyPath))
                {
                    // The value is named after the lowercased command, e.g. "install" = 0 after a
                    // clean install.
                    key.SetValue(command, exitCode, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                var message = "[WARNING] Cannot write the '" + command + "' status to HKLM\\" + StatusKeyPath + ": " + ex.Message;
                if (manager != null)
                {
                    manager.PrintAndLog(message, NLog.LogLevel.Warn);
                }
                else
                {
                    Console.Error.WriteLine(message);
                }
            }
        }
    }
}
