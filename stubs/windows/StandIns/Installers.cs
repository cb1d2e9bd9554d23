// Stand-ins for the three installers in the program's setup\ folder. ndp48-web.exe records .NET Framework
// 4.8 where Windows keeps it (HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full, Release 528040);
// aspnetcore-runtime-10-win-x64.exe and dotnet-runtime-10-win-x64.exe put their shared framework folder,
// and this program as the dotnet host, under ProgramW6432\dotnet. Each ends with 0, as a quiet install
// that needs no restart does.
using Microsoft.Win32;
using System;
using System.IO;

namespace WindowsStandIns
{
	internal static class Installers
	{
		internal static int InstallNet48()
		{
			using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
			{
				key.SetValue("Release", 528040, RegistryValueKind.DWord);
				key.SetValue("Version", "4.8.03761");
			}
			Console.WriteLine(".NET Framework 4.8 installed.");
			return 0;
		}

		internal static int InstallRuntime(string framework)
		{
			var dotnet = Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432"), "dotnet");
			Directory.CreateDirectory(Path.Combine(dotnet, "shared", framework, "10.0.0"));
			File.Copy(Program.Self, Path.Combine(dotnet, "dotnet.exe"), true);
			Console.WriteLine(framework + " 10.0.0 installed in " + dotnet + ".");
			return 0;
		}
	}
}
