/*
 * Creates its own InfluxDB database for each instance through the HTTP API, lets a test write
 * line-protocol points and run queries against that database, and drops the database on Dispose.
 * Every call blocks on .Result, so the whole helper runs synchronously.
 */
using System.Text;
using System.Text.Json;
using Alnorel.CyraVan.Core.Util;

namespace Core.Tests.Compliance;

/// <summary>
/// A database of its own on the InfluxDB 1.x server at CYRAVAN_TEST_INFLUX_URL (default
/// http://127.0.0.1:8086), dropped when the test ends.
/// </summary>
public sealed class InfluxTestDatabase : IDisposable
{
    private static readonly Uri Server = new(Environment.GetEnvironmentVariable("CYRAVAN_TEST_INFLUX_URL") ?? "http://127.0.0.1:8086");
    private readonly HttpClient _http = new() { BaseAddress = Server };

    public InfluxTestDatabase()
    {
        // The "N" GUID format is 32 hex digits with no hyphens, so the name fits inside the
        // double-quoted identifiers used by CREATE and DROP.
        Name = "cyravan_test_" + Guid.NewGuid().ToString("N");
        Query($"CREATE DATABASE \"{Name}\"");
    }

    public string Name { get; }

    public InfluxConnectionInfo ConnectionInfo => new()
    {
        Scheme = Server.Scheme,
        ServerName = Server.Host,
        Port = Server.Port,
        DatabaseName = Name,
    };

    /// <summary>Writes points in line protocol, timestamps in seconds.</summary>
    public void Write(params string[] lines)
    {
        using var content = new StringContent(string.Join("\n", lines), Encoding.UTF8);
        // EnsureSuccessStatusCode throws on a non-success reply, so a rejected line fails the test
        // at the write rather than at a later query.
        _http.PostAsync($"write?db={Name}&precision=s", content).Result.EnsureSuccessStatusCode();
    }

    public JsonElement Query(string q)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["q"] = q, ["db"] = Name });
        var response = _http.PostAsync("query", form).Result.EnsureSuccessStatusCode();
        // Returns the root of the whole response, so the caller navigates its results itself.
        return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
    }

    public void Dispose()
    {
        // The drop must run before the client is disposed, because Query sends it through _http.
        Query($"DROP DATABASE \"{Name}\"");
        _http.Dispose();
    }
}
