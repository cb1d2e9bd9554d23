using System.Diagnostics;
using System.Text;
using System.Xml.Linq;

namespace Tools.Tests;

/// <summary>
/// A Windows machine in a temporary folder, made of the built programs and the stand-ins of stubs/windows:
/// the programs' folder (PostSetup, AutoUpdaterKickStarter, setup\ and the updater), SystemRoot,
/// ProgramW6432, Mono's registry (MONO_REGISTRY_PATH) and the temp folder (TMPDIR). Disposing it ends every
/// process that runs from it.
/// </summary>
public sealed class Machine : IDisposable
{
    public const string UpdateUrl = "https://updates.example/product_version.xml";

    private static readonly string Repo = FindRepo();
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    private static readonly string StandIns = Built("stubs/windows/StandIns");

    public string Root { get; } = Directory.CreateTempSubdirectory("cyravan-machine-").FullName;
    public string Programs => Path.Combine(Root, "programs");
    public string SystemRoot => Path.Combine(Root, "Windows");
    public string ProgramFiles => Path.Combine(Root, "ProgramFiles");
    public string Temp => Path.Combine(Root, "tmp");

    public Machine()
    {
        CopyFolder(Built("001_PostSetup"), Programs);
        CopyFolder(Built("007_AutoUpdaterKickStarter"), Programs);
        CopyFolder(Path.Combine(StandIns, "program"), Programs);
        CopyFolder(Path.Combine(StandIns, "SystemRoot"), SystemRoot);
        Directory.CreateDirectory(ProgramFiles);
        Directory.CreateDirectory(Temp);
    }

    /// <summary>Runs PostSetup.exe under mono with the System.ServiceProcess stand-in, as the README does.</summary>
    public (int ExitCode, string Output) PostSetup(string command) =>
        Run("mono", "PostSetup.exe " + command, Path.Combine(StandIns, "scm"));

    /// <summary>Runs the sc.exe stand-in, which a test uses to set up the service table.</summary>
    public (int ExitCode, string Output) Sc(string arguments) =>
        Run("mono", Path.Combine(StandIns, "path", "sc.exe") + " " + arguments, null);

    /// <summary>Starts the KickStarter under mono-service with the System.Management stand-in, as the README does.</summary>
    public void StartKickStarter() =>
        Assert.Equal(0, Run("mono-service", $"-l:{Root}/kickstarter.lock AutoUpdaterKickStarter.exe --Url http://127.0.0.1:9/cyravan_version.xml",
            Path.Combine(StandIns, "wmi")).ExitCode);

    public Process Start(string fileName, string arguments)
    {
        var start = new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        Environment(start, null);
        return Process.Start(start)!;
    }

    /// <summary>A value under HKLM in Mono's registry files, or null.</summary>
    public string? Registry(string key, string name)
    {
        var file = Path.Combine(Root, "registry", "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        return File.Exists(file)
            ? XDocument.Load(file).Root!.Elements("value").FirstOrDefault(v => (string?)v.Attribute("name") == name)?.Value
            : null;
    }

    public string? Status(string command) => Registry(@"SOFTWARE\Alnorel\CyraVan\PostSetup", command);

    /// <summary>The processes of the started cyravanAutoUpdater service (mono-service with its lock file).</summary>
    public int[] UpdaterService() => Processes(Path.Combine(Root, "registry", "scm", "cyravanautoupdater.lock"));

    public string? Service(string name, string value) => Registry(@"SYSTEM\CurrentControlSet\Services\" + name, value);

    /// <summary>Ids of the running processes whose command line holds the text.</summary>
    public static int[] Processes(string text) =>
        Directory.GetDirectories("/proc")
            .Select(Path.GetFileName)
            .Where(pid => pid!.All(char.IsDigit))
            .Where(pid =>
            {
                try
                {
                    return File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' ').Contains(text)
                        && !File.ReadAllText($"/proc/{pid}/stat").Contains(") Z ");
                }
                catch (IOException)
                {
                    return false;
                }
            })
            .Select(pid => int.Parse(pid!))
            .ToArray();

    public static bool WaitUntil(Func<bool> condition, int seconds)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(500))
        {
            if (DateTime.UtcNow > end)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>A copy of the updater stand-in whose version resource says 0.9.0.0 instead of 1.0.0.0.</summary>
    public static void WriteOlderUpdater(string source, string destination)
    {
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(source));
        var older = text.Replace(Encoding.Latin1.GetString(Encoding.Unicode.GetBytes("1.0.0.0")), Encoding.Latin1.GetString(Encoding.Unicode.GetBytes("0.9.0.0")));
        File.WriteAllBytes(destination, Encoding.Latin1.GetBytes(older));
    }

    public void Dispose()
    {
        foreach (var pid in Processes(Root))
        {
            try
            {
                Process.GetProcessById(pid).Kill();
            }
            catch (Exception)
            {
                // it has ended meanwhile
            }
        }
        Directory.Delete(Root, true);
    }

    private (int ExitCode, string Output) Run(string fileName, string arguments, string? monoPath)
    {
        var start = new ProcessStartInfo(fileName, arguments)
        {
            WorkingDirectory = Programs,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        Environment(start, monoPath);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    private void Environment(ProcessStartInfo start, string? monoPath)
    {
        start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
        start.Environment["SystemRoot"] = SystemRoot;
        start.Environment["ProgramW6432"] = ProgramFiles;
        start.Environment["TMPDIR"] = Temp;
        start.Environment["MONO_IOMAP"] = "all";
        start.Environment["PATH"] = Path.Combine(StandIns, "path") + ":" + System.Environment.GetEnvironmentVariable("PATH");
        start.Environment.Remove("MONO_PATH");
        if (monoPath != null)
        {
            start.Environment["MONO_PATH"] = monoPath;
        }
    }

    private static string Built(string project) => Path.Combine(Repo, project, "bin", Configuration, "net48");

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "CyraVan.sln")))
        {
            dir = dir.Parent!;
        }
        return dir.FullName;
    }

    private static void CopyFolder(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }
}
