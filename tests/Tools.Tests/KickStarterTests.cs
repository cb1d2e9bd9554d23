/*
 * Starts the KickStarter service on a fresh Machine and checks what a tick does with the updater
 * in the temp folder: copy and start it when missing, replace a running one whose version is
 * older, and leave a current one running. The waits of 75 to 90 seconds leave room for one minute
 * tick plus start-up.
 */
namespace Tools.Tests;

/// <summary>
/// AutoUpdaterKickStarter run under mono-service on a stand-in machine; each test waits for its minute tick.
/// They share one class, so they run one after another: the KickStarter ends every cyravanupdater.exe it finds.
/// </summary>
public class KickStarterTests
{
    /// <summary>
    /// The URL that StartKickStarter passes, so a started updater's command line is expected to end
    /// with this text.
    /// </summary>
    private const string UrlArgument = "--Url http://127.0.0.1:9/cyravan_version.xml";

    [Fact]
    public void Tick_CopiesAndStartsTheUpdaterWhenItIsMissing()
    {
        using var machine = new Machine();
        var updater = Path.Combine(machine.Temp, "cyravanupdater.exe");

        machine.StartKickStarter();

        // Exactly one process with this command line means the updater was started once, with the
        // URL.
        Assert.True(Machine.WaitUntil(() => Machine.Processes(updater + " " + UrlArgument).Length == 1, 90));
        // The copy in the temp folder must be byte for byte the updater from the programs' folder.
        Assert.Equal(File.ReadAllBytes(Path.Combine(machine.Programs, "autoupdater.exe")), File.ReadAllBytes(updater));
        foreach (var companion in new[] { "cyravanupdater.exe.nlog", "NLog.dll", "AutoUpdater.NET.dll", "CommandLine.dll" })
        {
            Assert.True(File.Exists(Path.Combine(machine.Temp, companion)), companion);
        }
    }

    [Fact]
    public void Tick_ReplacesAnOlderRunningUpdater()
    {
        using var machine = new Machine();
        var updater = Path.Combine(machine.Temp, "cyravanupdater.exe");
        Machine.WriteOlderUpdater(Path.Combine(machine.Programs, "autoupdater.exe"), updater);
        using var older = machine.Start("mono", updater + " " + UrlArgument);

        machine.StartKickStarter();

        // The KickStarter ends the older process first; a new one started from the replaced file
        // must then follow within 10 seconds.
        Assert.True(older.WaitForExit(90_000));
        Assert.True(Machine.WaitUntil(() => Machine.Processes(updater + " " + UrlArgument).Length == 1, 10));
        Assert.Equal(File.ReadAllBytes(Path.Combine(machine.Programs, "autoupdater.exe")), File.ReadAllBytes(updater));
    }

    [Fact]
    public void Tick_LeavesACurrentRunningUpdaterAlone()
    {
        using var machine = new Machine();
        var updater = Path.Combine(machine.Temp, "cyravanupdater.exe");
        File.Copy(Path.Combine(machine.Programs, "autoupdater.exe"), updater);
        using var current = machine.Start("mono", updater + " " + UrlArgument);
        // The current updater must already run before the KickStarter starts, so the first tick
        // finds it instead of a missing file.
        Assert.True(Machine.WaitUntil(() => Machine.Processes(updater).Length == 1, 10));

        machine.StartKickStarter();
        // Nothing should change, so there is no condition to wait on; 75 seconds lets at least one
        // tick pass.
        Thread.Sleep(75_000);

        // The KickStarter itself is still running, and the updater keeps the same process id as
        // before.
        Assert.Single(Machine.Processes(Path.Combine(machine.Root, "kickstarter.lock")));
        Assert.Equal(new[] { current.Id }, Machine.Processes(updater));
        Assert.DoesNotContain("ERROR", File.ReadAllText(Path.Combine(machine.Programs, "logs", "AutoUpdaterKickStarter.log")));
    }
}
