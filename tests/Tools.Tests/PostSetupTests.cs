/*
 * Runs each PostSetup command on a fresh Machine and checks its effects through the registry
 * files, the service table, the running processes and the files left behind. The exit code and the
 * status value that Machine.Status reads under SOFTWARE\Alnorel\CyraVan\PostSetup record each
 * command's result, and passing the output as the assertion message shows PostSetup's log when a
 * test fails.
 */
namespace Tools.Tests;

/// <summary>PostSetup.exe run under mono on a stand-in machine, one test per command and the branches they rest on.</summary>
public class PostSetupTests
{
    /// <summary>
    /// Builds the sc.exe binPath argument; the escaped quotes put the program path in quotes inside
    /// the value, so ImagePath becomes "&lt;Programs&gt;/AutoUpdaterKickStarter.exe" --Url
    /// &lt;url&gt;, the form that the default command is expected to write.
    /// </summary>
    private static string KickStarterBinPath(Machine machine, string url) =>
        $"binPath= \"\\\"{machine.Programs}/AutoUpdaterKickStarter.exe\\\" --Url {url}\"";

    [Fact]
    public void UnknownArgument_ExitsWith3AndWritesNoStatus()
    {
        using var machine = new Machine();

        var (exitCode, output) = machine.PostSetup("bogus");

        Assert.Equal(3, exitCode);
        Assert.Contains("Argument 'bogus' not recognized", output);
        // Status values live under software/alnorel in the registry files, so a missing folder
        // shows that nothing was written.
        Assert.False(Directory.Exists(Path.Combine(machine.Root, "registry", "LocalMachine", "software", "alnorel")));
    }

    [Fact]
    public void Default_InstallsMissingPrerequisitesAndCreatesTheUpdaterService()
    {
        using var machine = new Machine();

        var (exitCode, output) = machine.PostSetup("default");

        Assert.True(exitCode == 0, output);
        Assert.Equal("0", machine.Status("default"));
        // The prerequisites are checked through what their installers leave behind: the
        // framework's Release value and the runtime folders under ProgramW6432.
        Assert.Equal("528040", machine.Registry(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release"));
        Assert.True(Directory.Exists(Path.Combine(machine.ProgramFiles, "dotnet/shared/Microsoft.NETCore.App/10.0.0")));
        Assert.True(Directory.Exists(Path.Combine(machine.ProgramFiles, "dotnet/shared/Microsoft.AspNetCore.App/10.0.0")));
        Assert.Equal($"\"{machine.Programs}/AutoUpdaterKickStarter.exe\" --Url {Machine.UpdateUrl}", machine.Service("cyravanAutoUpdater", "ImagePath"));
        Assert.Equal("LocalSystem", machine.Service("cyravanAutoUpdater", "ObjectName"));
        Assert.Single(machine.UpdaterService());
    }

    [Fact]
    public void Default_ReconfiguresAndRestartsAServiceWithAWrongUrlAndAccount()
    {
        using var machine = new Machine();
        // The service starts with a wrong URL and the NetworkService account, and it is already
        // running, so default has to change both settings.
        machine.Sc("create cyravanAutoUpdater " + KickStarterBinPath(machine, "https://old.example/version.xml") + " obj= \"NT AUTHORITY\\NetworkService\"");
        machine.Sc("start cyravanAutoUpdater");
        var before = Assert.Single(machine.UpdaterService());

        var (exitCode, output) = machine.PostSetup("default");

        Assert.True(exitCode == 0, output);
        Assert.EndsWith("--Url " + Machine.UpdateUrl, machine.Service("cyravanAutoUpdater", "ImagePath"));
        Assert.Equal("LocalSystem", machine.Service("cyravanAutoUpdater", "ObjectName"));
        // A different process id proves the service was restarted, not just reconfigured.
        Assert.NotEqual(before, Assert.Single(machine.UpdaterService()));
    }

    [Fact]
    public void Default_LeavesAMachineThatIsAlreadyRightAsItIs()
    {
        using var machine = new Machine();
        // The first run brings the machine into the expected state; the second must report each
        // part as present, run no installer and keep the same service process.
        Assert.Equal(0, machine.PostSetup("default").ExitCode);
        var service = Assert.Single(machine.UpdaterService());

        var (exitCode, output) = machine.PostSetup("default");

        Assert.True(exitCode == 0, output);
        Assert.Contains(".NET Framework 4.8 is already installed.", output);
        Assert.Contains("Service 'cyravanautoupdater' already installed.", output);
        Assert.Contains(".NET 10 runtime is already installed.", output);
        Assert.DoesNotContain("exited with code", output);
        Assert.Equal(service, Assert.Single(machine.UpdaterService()));
    }

    [Fact]
    public void Default_CountsFailedInstallersAndStillEnsuresTheService()
    {
        using var machine = new Machine();
        var setup = Path.Combine(machine.Programs, "setup");
        // The installers are replaced by shell scripts: the framework one fails with 1, and the
        // runtime one exits 0 but installs nothing, so the check after it still finds the runtime
        // missing.
        File.WriteAllText(Path.Combine(setup, "ndp48-web.exe"), "#!/bin/sh\nexit 1\n");
        File.WriteAllText(Path.Combine(setup, "dotnet-runtime-10-win-x64.exe"), "#!/bin/sh\nexit 0\n");

        var (exitCode, output) = machine.PostSetup("default");

        Assert.Equal(1, exitCode);
        Assert.Equal("1", machine.Status("default"));
        Assert.Contains("[ERROR] .NET Framework 4.8 installer failed with exit code 1", output);
        Assert.Contains("[ERROR] .NET 10 runtimes still missing after running their installers: Microsoft.NETCore.App", output);
        // The service is still set up although both prerequisites failed.
        Assert.Equal("LocalSystem", machine.Service("cyravanAutoUpdater", "ObjectName"));
    }

    [Fact]
    public void Stop_StopsTheServicesAndXESmartTarget()
    {
        using var machine = new Machine();
        machine.Sc("create cyravanAutoUpdater " + KickStarterBinPath(machine, Machine.UpdateUrl));
        machine.Sc("start cyravanAutoUpdater");
        Assert.Single(machine.UpdaterService());
        var xeSmartTarget = Path.Combine(machine.Root, "xesmarttarget");
        // A sleeping process run from a file named xesmarttarget, which stop is expected to end
        // within 10 seconds; Dispose ends it otherwise, since it runs from the machine's folder.
        File.Copy("/bin/sleep", xeSmartTarget);
        using var xe = machine.Start(xeSmartTarget, "300");

        var (exitCode, output) = machine.PostSetup("stop");

        Assert.True(exitCode == 0, output);
        Assert.Equal("0", machine.Status("stop"));
        Assert.Empty(machine.UpdaterService());
        Assert.True(xe.WaitForExit(10_000));
    }

    [Fact]
    public void Start_StartsAStoppedService()
    {
        using var machine = new Machine();
        machine.Sc("create cyravanAutoUpdater " + KickStarterBinPath(machine, Machine.UpdateUrl));

        var (exitCode, output) = machine.PostSetup("start");

        Assert.True(exitCode == 0, output);
        Assert.Equal("0", machine.Status("start"));
        Assert.Single(machine.UpdaterService());
    }

    [Fact]
    public void Uninstall_DeletesTheCyravanServicesAndTheUpdaterFiles()
    {
        using var machine = new Machine();
        machine.Sc("create cyravanAutoUpdater " + KickStarterBinPath(machine, Machine.UpdateUrl));
        // Two cyravan services and one unrelated service; only the cyravan ones may be removed.
        machine.Sc("create cyravanAgent binPath= agent.exe");
        machine.Sc("create OtherService binPath= other.exe");
        var systemTemp = Path.Combine(machine.SystemRoot, "Temp");
        foreach (var folder in new[] { machine.Temp, systemTemp })
        {
            Directory.CreateDirectory(folder);
            foreach (var file in new[] { "cyravanupdater.exe", "cyravanupdater.exe.nlog", "NLog.dll", "AutoUpdater.NET.dll", "CommandLine.dll" })
            {
                File.WriteAllText(Path.Combine(folder, file), file);
            }
        }
        // An NLog.dll in SystemRoot/SystemTemp belongs to another program and must survive, so
        // file deletion is limited to the temp folder and SystemRoot/Temp.
        var unrelated = Path.Combine(machine.SystemRoot, "SystemTemp", "NLog.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(unrelated)!);
        File.WriteAllText(unrelated, "another program's");

        var (exitCode, output) = machine.PostSetup("uninstall");

        Assert.True(exitCode == 0, output);
        Assert.Equal("0", machine.Status("uninstall"));
        Assert.Null(machine.Service("cyravanAutoUpdater", "ImagePath"));
        Assert.Null(machine.Service("cyravanAgent", "ImagePath"));
        Assert.Equal("other.exe", machine.Service("OtherService", "ImagePath"));
        Assert.Empty(Directory.GetFiles(machine.Temp));
        Assert.Empty(Directory.GetFiles(systemTemp));
        Assert.True(File.Exists(unrelated));
    }

    [Fact]
    public void Install_StopsInstallsAndStartsTheServices()
    {
        using var machine = new Machine();

        var (exitCode, output) = machine.PostSetup("install");

        Assert.True(exitCode == 0, output);
        Assert.Equal("0", machine.Status("install"));
        // Install ends with the updater service configured for LocalSystem and running as one
        // process.
        Assert.Equal("LocalSystem", machine.Service("cyravanAutoUpdater", "ObjectName"));
        Assert.Single(machine.UpdaterService());
    }
}
