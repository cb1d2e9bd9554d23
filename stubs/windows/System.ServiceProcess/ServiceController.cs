// Stand-in for the framework's System.ServiceProcess, whose ServiceController throws
// NotImplementedException under Mono. Only the members PostSetup calls, over the service table that the
// sc.exe stand-in keeps (ServiceTable.cs); starting and stopping go through sc.exe on PATH, as the
// service control manager is the one that runs services.
using System.Diagnostics;
using System.Linq;
using System.Threading;
using WindowsStandIns;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		StartPending = 2,
		StopPending = 3,
		Running = 4,
		ContinuePending = 5,
		PausePending = 6,
		Paused = 7
	}

	public class ServiceController : IDisposable
	{
		private ServiceController(string name)
		{
			ServiceName = name;
			Refresh();
		}

		public string ServiceName { get; }

		/// <summary>The status read at creation or at the last Refresh.</summary>
		public ServiceControllerStatus Status { get; private set; }

		public static ServiceController[] GetServices()
		{
			return ServiceTable.Names().Select(name => new ServiceController(name)).ToArray();
		}

		public void Refresh()
		{
			Status = (ServiceControllerStatus)ServiceTable.State(ServiceName);
		}

		public void Start()
		{
			Control("start");
		}

		public void Stop()
		{
			Control("stop");
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
		{
			var deadline = DateTime.UtcNow + timeout;
			for (Refresh(); Status != desiredStatus; Refresh())
			{
				if (DateTime.UtcNow > deadline)
				{
					throw new TimeoutException("Time out has expired and the operation has not been completed.");
				}
				Thread.Sleep(250);
			}
		}

		public void Dispose()
		{
		}

		private void Control(string command)
		{
			var startInfo = new ProcessStartInfo("sc.exe", command + " \"" + ServiceName + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
			using (var sc = Process.Start(startInfo))
			{
				var output = sc.StandardOutput.ReadToEnd();
				sc.WaitForExit();
				if (sc.ExitCode != 0)
				{
					throw new InvalidOperationException("Cannot " + command + " " + ServiceName + " service on computer '.': " + output.Trim());
				}
			}
		}
	}
}
