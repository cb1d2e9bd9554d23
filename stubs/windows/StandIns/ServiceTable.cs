// Stand-in for the table of the Windows service control manager, shared by the sc.exe stand-in and the
// System.ServiceProcess stand-in. A service is a key under HKLM\SYSTEM\CurrentControlSet\Services in Mono's
// registry (MONO_REGISTRY_PATH) with its ImagePath; a started service is its ImagePath run by mono-service,
// whose lock file, scm/<name>.lock beside the registry, holds the process id. Mono's registry keeps key
// names in lower case, so service names come back in lower case.
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;

namespace WindowsStandIns
{
	internal enum ServiceState
	{
		Stopped = 1,
		Running = 4,
		StopPending = 3
	}

	internal static class ServiceTable
	{
		internal const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

		internal static string[] Names()
		{
			using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey))
			{
				return key == null ? new string[0] : key.GetSubKeyNames()
					.Where(name => { using (var service = key.OpenSubKey(name)) return service?.GetValue("ImagePath") != null; })
					.ToArray();
			}
		}

		internal static RegistryKey Open(string name, bool writable = false)
		{
			return Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + name, writable);
		}

		internal static string LockFile(string name)
		{
			var root = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry";
			return Path.Combine(root, "scm", name.ToLowerInvariant() + ".lock");
		}

		/// <summary>The id of the service's running process, or 0.</summary>
		internal static int ProcessId(string name)
		{
			try
			{
				var pid = int.Parse(File.ReadAllText(LockFile(name)).Trim());
				// A process that has ended but was not yet reaped shows state Z.
				var stat = File.ReadAllText("/proc/" + pid + "/stat");
				return stat.Substring(stat.LastIndexOf(')') + 2, 1) == "Z" ? 0 : pid;
			}
			catch (Exception ex) when (ex is IOException || ex is FormatException)
			{
				return 0;
			}
		}

		internal static ServiceState State(string name)
		{
			var stopMark = LockFile(name) + ".stop";
			if (ProcessId(name) == 0)
			{
				if (File.Exists(stopMark))
				{
					File.Delete(stopMark);
				}
				return ServiceState.Stopped;
			}
			return File.Exists(stopMark) ? ServiceState.StopPending : ServiceState.Running;
		}
	}
}
