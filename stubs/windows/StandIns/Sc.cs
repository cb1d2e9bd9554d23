// Stand-in for Windows' sc.exe: create, config, failure, start, stop and delete of a service in the table of
// ServiceTable.cs, with the real tool's "option= value" syntax, messages and exit codes. start runs the
// service's ImagePath under mono-service, with the System.Management stand-in (wmi/ beside path/) as its
// MONO_PATH; stop sends it SIGTERM, on which mono-service stops the service and ends.
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace WindowsStandIns
{
	/// <summary>
	/// Parses sc.exe arguments into a command, a service name and option= value pairs, then
	/// creates, changes, starts, stops or deletes that service's key in the shared service table.
	/// </summary>
	internal static class Sc
	{
		private const int ErrorServiceRequestTimeout = 1053;
		private const int ErrorServiceAlreadyRunning = 1056;
		private const int ErrorServiceDoesNotExist = 1060;
		private const int ErrorServiceNotActive = 1062;
		private const int ErrorServiceExists = 1073;
		private const int ErrorInvalidCommandLine = 1639;

		private static readonly string[] ConfigOptions = { "binPath", "start", "obj", "DisplayName", "password" };
		private static readonly string[] FailureOptions = { "reset", "actions" };
		private static readonly string[] StartTypes = { "boot", "system", "auto", "demand", "disabled" };

		internal static int Run(string[] args)
		{
			if (args.Length < 2)
			{
				return Usage();
			}
			// The first argument is always taken as the command, so the optional server name that
			// the real sc.exe accepts before the command is not supported here.
			var command = args[0].ToLowerInvariant();
			var name = args[1];
			var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (var i = 2; i < args.Length; i += 2)
			{
				if (!args[i].EndsWith("=") || i + 1 == args.Length)
				{
					return Usage();
				}
				options[args[i].TrimEnd('=')] = args[i + 1];
			}
			bool exists;
			using (var key = ServiceTable.Open(name))
			{
				exists = key != null;
			}
			if (command == "create" ? exists : !exists)
			{
				return Fail(command, exists ? ErrorServiceExists : ErrorServiceDoesNotExist);
			}
			switch (command)
			{
				case "create":
				case "config":
					if (!Allowed(options, ConfigOptions) || (command == "create" && !options.ContainsKey("binPath")))
					{
						return Usage();
					}
					using (var key = Registry.LocalMachine.CreateSubKey(ServiceTable.ServicesKey + "\\" + name))
					{
						if (command == "create")
						{
							key.SetValue("Type", 16, RegistryValueKind.DWord);
							key.SetValue("Start", 3, RegistryValueKind.DWord);
							key.SetValue("ObjectName", "LocalSystem");
						}
						foreach (var option in options)
						{
							switch (option.Key.ToLowerInvariant())
							{
								case "binpath":
									key.SetValue("ImagePath", option.Value, RegistryValueKind.ExpandString);
									break;
								case "obj":
									key.SetValue("ObjectName", option.Value);
									break;
								case "displayname":
									key.SetValue("DisplayName", option.Value);
									break;
								case "start":
									var start = Array.IndexOf(StartTypes, option.Value.ToLowerInvariant());
									if (start < 0)
									{
										return Usage();
									}
									key.SetValue("Start", start, RegistryValueKind.DWord);
									break;
							}
						}
					}
					return Succeed(command == "create" ? "CreateService" : "ChangeServiceConfig");
				case "failure":
					if (!Allowed(options, FailureOptions) || options.Count != FailureOptions.Length)
					{
						return Usage();
					}
					using (var key = ServiceTable.Open(name, true))
					{
						key.SetValue("FailureActions", "reset= " + options["reset"] + " actions= " + options["actions"]);
					}
					return Succeed("ChangeServiceConfig2");
				case "start":
					return Start(name);
				case "stop":
					var pid = ServiceTable.ProcessId(name);
					if (ServiceTable.State(name) != ServiceState.Running)
					{
						return Fail("ControlService", ErrorServiceNotActive);
					}
					File.WriteAllText(ServiceTable.LockFile(name) + ".stop", string.Empty);
					// Unlike Windows, where sc stop sends a stop control through the service
					// control manager, this stub signals the mono-service process directly; the
					// .stop mark written just before is what lets State report StopPending until
					// the process is gone.
					kill(pid, 15);
					Console.WriteLine("SERVICE_NAME: " + name + "\n        STATE              : 3  STOP_PENDING");
					return 0;
				case "delete":
					Registry.LocalMachine.DeleteSubKeyTree(ServiceTable.ServicesKey + "\\" + name);
					return Succeed("DeleteService");
				default:
					return Usage();
			}
		}

		private static int Start(string name)
		{
			if (ServiceTable.State(name) != ServiceState.Stopped)
			{
				return Fail("StartService", ErrorServiceAlreadyRunning);
			}
			string imagePath;
			using (var key = ServiceTable.Open(name))
			{
				imagePath = (string)key.GetValue("ImagePath");
			}
			var lockFile = ServiceTable.LockFile(name);
			Directory.CreateDirectory(Path.GetDirectoryName(lockFile));
			File.Delete(lockFile);
			var startInfo = new ProcessStartInfo("mono-service", "-l:" + lockFile + " " + imagePath) { UseShellExecute = false };
			startInfo.EnvironmentVariables["MONO_PATH"] = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Program.Self), "..", "wmi"));
			using (var launcher = Process.Start(startInfo))
			{
				launcher.WaitForExit();
			}
			for (var wait = 0; ServiceTable.ProcessId(name) == 0; wait++)
			{
				if (wait == 100)
				{
					return Fail("StartService", ErrorServiceRequestTimeout);
				}
				Thread.Sleep(100);
			}
			Console.WriteLine("SERVICE_NAME: " + name + "\n        STATE              : 4  RUNNING");
			return 0;
		}

		private static bool Allowed(Dictionary<string, string> options, string[] names)
		{
			foreach (var option in options.Keys)
			{
				if (Array.FindIndex(names, n => n.Equals(option, StringComparison.OrdinalIgnoreCase)) < 0)
				{
					return false;
				}
			}
			return true;
		}

		private static int Succeed(string operation)
		{
			Console.WriteLine("[SC] " + operation + " SUCCESS");
			return 0;
		}

		private static int Fail(string operation, int error)
		{
			Console.WriteLine("[SC] " + operation + " FAILED " + error + ".");
			return error;
		}

		private static int Usage()
		{
			Console.WriteLine("DESCRIPTION:\n        SC is a command line program used for communicating with the Service Control Manager and services.\n"
				+ "USAGE:\n        sc <server> [command] [service name] <option1> <option2>...\n"
				+ "        An option's name includes the equal sign; a space is required between it and its value.");
			return ErrorInvalidCommandLine;
		}

		[DllImport("libc")]
		private static extern int kill(int pid, int signal);
	}
}
