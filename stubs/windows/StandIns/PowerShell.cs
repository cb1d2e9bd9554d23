// Stand-in for Windows PowerShell (powershell.exe in %SystemRoot%\system32\WindowsPowerShell\v1.0): carries
// out the two commands that PostSetup sends with -Command: Get-Process '<name>' ... | Stop-Process ends the
// processes of that name, and the Win32_Service objects whose Name is -like '<pattern>' are deleted from
// the service table of ServiceTable.cs. Any other command is reported as not recognized, as PowerShell does.
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace WindowsStandIns
{
	internal static class PowerShell
	{
		internal static int Run(string[] args)
		{
			var command = args.Length == 2 && args[0].Equals("-Command", StringComparison.OrdinalIgnoreCase) ? args[1].Trim() : string.Join(" ", args);

			var stopProcess = Regex.Match(command, @"^Get-Process '([^']+)'[^|]*\|\s*Stop-Process$", RegexOptions.IgnoreCase);
			if (stopProcess.Success)
			{
				foreach (var process in Process.GetProcesses())
				{
					try
					{
						if (process.ProcessName.Equals(stopProcess.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
						{
							process.Kill();
						}
					}
					catch (InvalidOperationException)
					{
						// the process ended while the list was read
					}
				}
				return 0;
			}

			var deleteServices = Regex.Match(command, @"Get-WmiObject -Class Win32_Service \| Where \{\$_\.Name -like '([^']+)'\}\) \| % \{ \$_\.delete\(\)", RegexOptions.IgnoreCase);
			if (deleteServices.Success)
			{
				var like = new Regex("^" + Regex.Escape(deleteServices.Groups[1].Value).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
				foreach (var name in ServiceTable.Names().Where(n => like.IsMatch(n)))
				{
					Registry.LocalMachine.DeleteSubKeyTree(ServiceTable.ServicesKey + "\\" + name);
				}
				return 0;
			}

			Console.Error.WriteLine("The term '" + command + "' is not recognized as the name of a cmdlet, function, script file, or operable program.");
			return 1;
		}
	}
}
