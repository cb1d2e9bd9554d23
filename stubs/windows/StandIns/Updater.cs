// Stand-in for the auto updater (autoupdater.exe, run from the temp folder as cyravanupdater.exe with
// --Url <version file>), a program outside this repository that checks the version file and installs
// updates. Here it only stays running, as the real one does between its checks, until it is ended.
using System.Threading;

namespace WindowsStandIns
{
	internal static class Updater
	{
		internal static int Run()
		{
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
