// Stand-in for the dotnet host (dotnet.exe in ProgramW6432\dotnet, put there by the runtime installer
// stand-ins): answers --list-runtimes, in the real host's format, from the shared framework folders that
// the installers put beside it.
using System;
using System.IO;
using System.Linq;

namespace WindowsStandIns
{
	internal static class DotNet
	{
		internal static int Run(string[] args)
		{
			if (args.Length != 1 || args[0] != "--list-runtimes")
			{
				Console.Error.WriteLine("This dotnet host stand-in only answers --list-runtimes.");
				return 1;
			}
			var shared = Path.Combine(Path.GetDirectoryName(Program.Self), "shared");
			foreach (var framework in Directory.GetDirectories(shared).OrderBy(f => f, StringComparer.Ordinal))
			{
				foreach (var version in Directory.GetDirectories(framework).OrderBy(v => v, StringComparer.Ordinal))
				{
					Console.WriteLine(Path.GetFileName(framework) + " " + Path.GetFileName(version) + " [" + framework + "]");
				}
			}
			return 0;
		}
	}
}
