/*
 * Starts built programs of the solution as child processes under the dotnet host and gathers their
 * stdout and stderr into one buffer that tests poll. A program's folder comes from two pieces: the
 * solution root, found by walking up to the solution file, and the build configuration, read from
 * the test assembly's own output path. WaitForAsync matches a regex against the whole buffer every
 * 100 ms until a deadline. AgentPortAsync builds on it to read the agent's API port. Parallel test
 * runs are turned off because the tests share processes, Hangfire storage, the credential store
 * and static state.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Agent.Tests;

/// <summary>
/// Runs a built program of this repository (the agent, the central API stand-in) as its own
/// process, the way a user starts it, and keeps its console output.
/// </summary>
public sealed class RunningProgram : IDisposable
{
    public static readonly string RepoRoot = FindRepoRoot();
    /// <summary>
    /// For a base directory like bin/Debug/net10.0/, the trailing separator is trimmed so the
    /// parent of net10.0 is taken. That yields the configuration name, Debug.
    /// </summary>
    static readonly string Configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;

    readonly Process _process;
    readonly StringBuilder _output = new();

    RunningProgram(string dll, string workDir, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        _process = new Process { StartInfo = psi };
        // Both handlers run on pool threads, so they lock the same builder that Output reads. A
        // null Data marks the end of the stream and is skipped.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.Start();
        // Asynchronous reads begin right after Start, so the redirected pipes are drained and
        // cannot fill and stall the child.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public static RunningProgram Agent(params string[] args) =>
        Start(Path.Combine(RepoRoot, "002_AlnorelCyraVanAgent", "bin", Configuration, "net10.0"), "Alnorel.CyraVan.Agent.dll", args);

    public static RunningProgram StandIn(int port) =>
        Start(Path.Combine(RepoRoot, "stubs", "CentralApiStandIn", "bin", Configuration, "net10.0"), "CentralApiStandIn.dll", "--urls", $"http://127.0.0.1:{port}");

    /// <summary>
    /// The working directory is the program's own build folder, so files the program looks up by
    /// relative path resolve there.
    /// </summary>
    static RunningProgram Start(string dir, string dll, params string[] args) => new(Path.Combine(dir, dll), dir, args);

    public string Output { get { lock (_output) return _output.ToString(); } }
    public Process Process => _process;

    public async Task<Match> WaitForAsync(string pattern, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            // Each pass matches the full output so far, so a line printed before the wait began
            // still counts.
            var m = Regex.Match(Output, pattern);
            if (m.Success) return m;
            await Task.Delay(100);
        }
        throw new TimeoutException($"'{pattern}' not seen in:\n{Output}");
    }

    /// <summary>Port of the agent's loopback API, as its log prints it.</summary>
    public async Task<int> AgentPortAsync() =>
        int.Parse((await WaitForAsync(@"AgentApi is listening on http://127\.0\.0\.1:(\d+)")).Groups[1].Value);

    public static int FreePort()
    {
        // Binding port 0 lets the OS pick a free loopback port. Its number is read back and the
        // listener stopped so the program can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static string FindRepoRoot()
    {
        // The walk starts at the test output folder. If no folder above holds the solution file,
        // dir becomes null and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "CyraVan.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree. The wait is capped at 10 seconds before the
        // handle is released.
        if (!_process.HasExited) _process.Kill(true);
        _process.WaitForExit(10000);
        _process.Dispose();
    }
}
