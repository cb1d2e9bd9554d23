/*
 * Runs as a Windows service that, once a minute, makes sure a copy of the updater in the temp
 * folder is present, current and running. OnStart starts a timer whose ticks call CheckAutoUpdater
 * through Starter_Tick, which logs any exception so that one failed check does not stop later
 * ticks. CheckAutoUpdater asks WMI for processes whose path ends in the temp executable's name and
 * decides whether to refresh the copy. To refresh, it ends those processes, copies the executable
 * and its support files, and launches it with the URL as a quoted argument.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Timers;

namespace AutoUpdaterKickStarter
{
	public partial class Service : ServiceBase
	{
		private readonly string Location = null;

		private Timer Starter;

		private readonly string VersionUrl;

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public Service(string versionUrl)
		{
			VersionUrl = versionUrl;
			InitializeComponent();

			// The install directory is taken from the running assembly's path, so the source files
			// are found wherever the service is installed.
			FileInfo servicePath = new FileInfo(Assembly.GetExecutingAssembly().Location);
			Location = servicePath.Directory.FullName;
		}

		protected override void OnStart(string[] args)
		{
			Starter = new Timer();
			Starter.Elapsed += new ElapsedEventHandler(Starter_Tick);
			// The first check happens one minute after start, not at once; the timer then repeats
			// at each interval.
			Starter.Interval = 60000; //1 minute
			Starter.Enabled = true;
			Starter.Start();
		}

		protected override void OnStop()
		{
			Starter.Stop();
		}

		private void Starter_Tick(object source, ElapsedEventArgs e)
		{
			try
			{
				CheckAutoUpdater();
			} 
			catch (Exception ex)
			{
				logger.Error("Error in running autoupdater. " + ex.Message);
			}
		}

		private string UrlArguments()
		{
			string url = VersionUrl ?? string.Empty;
			// Backslashes before a quote are doubled and the quote escaped, so a URL containing
			// a\"b becomes a\\\"b and still parses as one argument.
			url = Regex.Replace(url, @"(\\*)""", @"$1$1\""");
			// Trailing backslashes are doubled so that they do not escape the closing quote added
			// below.
			url = Regex.Replace(url, @"(\\+)$", @"$1$1");
			return "--Url \"" + url + "\"";
		}

		private void CheckAutoUpdater()
		{
			string servicePath = Location;
			string tempPath = Path.GetTempPath();
			string autoDestFilename = Path.Combine(tempPath, "cyravanupdater.exe");
			string autoSourceFilename = Path.Combine(servicePath, "autoupdater.exe");

			var searcher = new ManagementObjectSearcher(@"
                SELECT ProcessId, ExecutablePath, CommandLine 
                FROM Win32_Process 
                WHERE ExecutablePath LIKE '%cyravanupdater.exe'
            ");

			var processes = searcher.Get();
			bool doWeNeedAnUpdate = !File.Exists(autoDestFilename) || processes.Count == 0;
			if (!doWeNeedAnUpdate)
            {
                // This throws if either file lacks a parsable FileVersion; Starter_Tick logs the
                // error and the next tick tries again.
                Version newVersion = new Version(FileVersionInfo.GetVersionInfo(autoSourceFilename).FileVersion);
                Version oldVersion = new Version(FileVersionInfo.GetVersionInfo(autoDestFilename).FileVersion);
                doWeNeedAnUpdate = newVersion > oldVersion;
            }

            if (doWeNeedAnUpdate)
			{
				// Running instances are ended first so the copy can overwrite the executable;
				// errors, such as a process that has already exited, are ignored.
				foreach (ManagementObject process in processes)
				{
					try
					{
						Process.GetProcessById(Convert.ToInt32(process["ProcessId"])).Kill();
					} 
					catch { }
				}

				logger.Info("Copying autoupdater to " + autoDestFilename + ".");
				File.Copy(autoSourceFilename, autoDestFilename, true);
				// Support files are placed beside the copied executable so that it can load its
				// libraries and logging configuration from temp.
				File.Copy(Path.Combine(servicePath, "autoupdater.exe.nlog"), Path.Combine(tempPath, "cyravanupdater.exe.nlog"), true);
				File.Copy(Path.Combine(servicePath, "NLog.dll"), Path.Combine(tempPath, "NLog.dll"), true);
				File.Copy(Path.Combine(servicePath, "AutoUpdater.NET.dll"), Path.Combine(tempPath, "AutoUpdater.NET.dll"), true);
				File.Copy(Path.Combine(servicePath, "CommandLine.dll"), Path.Combine(tempPath, "CommandLine.dll"), true);


				if (File.Exists(autoDestFilename))
				{
					logger.Info("Starting autoupdater.");
					logger.Info("Path: " + autoDestFilename);
					logger.Info("--Url \"" + VersionUrl + "\"");
					var app = new ProcessStartInfo
					{
						UseShellExecute = true,
						FileName = autoDestFilename,
						Arguments = UrlArguments()
					};
					Process.Start(app);
					logger.Info("Autoupdater started.");
				}
			} 
			else if (processes.Count == 0 && File.Exists(autoDestFilename)) {
				var app = new ProcessStartInfo
				{
					UseShellExecute = true,
					FileName = autoDestFilename,
					Arguments = UrlArguments()
				};
				Process.Start(app);
			}
		}
	}
}
