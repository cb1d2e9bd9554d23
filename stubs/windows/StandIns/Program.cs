// Stand-ins for the Windows programs that PostSetup and AutoUpdaterKickStarter run (sc.exe, powershell.exe,
// the dotnet host, the three installers and the auto updater): one executable, copied under each program's
// name by the build (WindowsStandIns.csproj), that acts as the program it is named after.
using System;
using System.Linq;
using System.Reflection;

namespace WindowsStandIns
{
	internal static class Program
	{
		/// <summary>This executable's path, as Mono was asked to run it (backslashes included).</summary>
		internal static string Self => Assembly.GetEntryAssembly().Location;

		private static int Main(string[] args)
		{
			var name = Self.Split('/', '\\').Last().ToLowerInvariant();
			switch (name)
			{
				case "sc.exe":
					return Sc.Run(args);
				case "powershell.exe":
					return PowerShell.Run(args);
				case "dotnet.exe":
					return DotNet.Run(args);
				case "ndp48-web.exe":
					return Installers.InstallNet48();
				case "aspnetcore-runtime-10-win-x64.exe":
					return Installers.InstallRuntime("Microsoft.AspNetCore.App");
				case "dotnet-runtime-10-win-x64.exe":
					return Installers.InstallRuntime("Microsoft.NETCore.App");
				case "autoupdater.exe":
				case "cyravanupdater.exe":
					return Updater.Run();
				default:
					Console.Error.WriteLine(name + ": there is no stand-in of that name");
					return 1;
			}
		}
	}
}
