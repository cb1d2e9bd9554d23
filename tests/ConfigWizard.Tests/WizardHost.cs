using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace ConfigWizard.Tests;

/// <summary>
/// The config wizard as installed: its build beside the published agent (CyraVan.Agent/), the
/// central API stand-in on a free loopback port named in CWConfig.json and in the agent's
/// appsettings.json, and stubs/ (the systemctl stand-in) first on PATH.
/// </summary>
public sealed class WizardHost : IDisposable
{
    public static readonly string Bin = AppContext.BaseDirectory;
    public static readonly string Root = FindRoot();
    public string BaseAddress { get; }
    readonly Process _standIn;

    public WizardHost()
    {
        string stubs = Path.Combine(Root, "stubs");
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        Directory.CreateDirectory("/var/XECredentials"); // made by the agent's installer
        string configuration = new DirectoryInfo(Bin).Parent!.Name;
        string agentDir = Path.Combine(Bin, "CyraVan.Agent");
        var publish = Run("dotnet", "publish", Path.Combine(Root, "002_AlnorelCyraVanAgent", "AlnorelCyraVanAgent.csproj"), "--no-build", "-c", configuration, "-o", agentDir);
        if (publish.Code != 0) throw new Exception(publish.Output);

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        BaseAddress = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        PointAt(Path.Combine(Root, "002_AlnorelCyraVanAgent", "appsettings.json"), Path.Combine(agentDir, "appsettings.json"), BaseAddress);
        PointAt(Path.Combine(Root, "005_ConfigWizardCmd", "CWConfig.json"), Path.Combine(Bin, "CWConfig.json"), BaseAddress);

        _standIn = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = {
            Path.Combine(Root, "stubs", "CentralApiStandIn", "bin", configuration, "net10.0", "CentralApiStandIn.dll"), "--urls", BaseAddress.TrimEnd('/') } })!;
        using var http = new HttpClient();
        for (int i = 0; i < 100; i++)
        {
            try { http.GetAsync(BaseAddress).Wait(); return; } catch { Thread.Sleep(200); }
        }
        throw new Exception("The central API stand-in did not start.");
    }

    /// <summary>Copies a shipped settings file with the stand-in's address in place of its default.</summary>
    public static void PointAt(string shipped, string target, string baseAddress) =>
        File.WriteAllText(target, File.ReadAllText(shipped).Replace("http://127.0.0.1:5080/", baseAddress));

    static string FindRoot()
    {
        var dir = new DirectoryInfo(Bin);
        while (!File.Exists(Path.Combine(dir.FullName, "CyraVan.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public static (int Code, string Output) Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var p = Process.Start(psi)!;
        var error = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd() + error.Result;
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    /// <summary>The wizard run the way a user runs it.</summary>
    public static (int Code, string Output) Wizard(params string[] args) => Run(Path.Combine(Bin, "ConfigWizardCmd"), args);

    /// <summary>Drops the entries of an organization from the credential store shared with the agent.</summary>
    public static void RemoveCredentials(string org)
    {
        const string file = "/var/XECredentials/cred.json";
        if (!File.Exists(file)) return;
        var items = JsonNode.Parse(File.ReadAllText(file))!.AsArray();
        foreach (var item in items.Where(i => i!["Target"]!.ToString().Contains(org)).ToList()) items.Remove(item);
        File.WriteAllText(file, items.ToJsonString());
    }

    public void Dispose()
    {
        _standIn.Kill(true);
        _standIn.Dispose();
    }
}
