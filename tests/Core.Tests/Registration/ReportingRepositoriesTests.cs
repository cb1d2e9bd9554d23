/*
 * Tests the reporting helpers. It covers ReportingSqlRepository.ToJson's value mapping, fan-out
 * over organizations when one database refuses connections (both directly and through the service
 * a host resolves), ReportingInstancesRepository.ToRow's status grading, and
 * ServersRepository.ParseList on empty, invalid and mixed input.
 */
using System.Text.Json.Nodes;
using Alnorel.CyraVan.Core.App;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Grafana.Reporting;
using Alnorel.CyraVan.Core.Compliance;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Core.Tests.Registration;

public class ReportingRepositoriesTests
{
    // Nothing listens on port 1 here: the connection is refused at once.
    private static Organization Unreachable(string name, int id) => new Organization
    {
        Id = id,
        Name = name,
        SqlDBConnectionKey = "Server=127.0.0.1,1;Database=org;User ID=sa;Password=x;Encrypt=False;Connect Timeout=2;ConnectRetryCount=0"
    };

    [Fact]
    public void ToJsonKeepsNumbersAndFlagsAndWritesTheRestAsText()
    {
        // A fixed GUID so the expected JSON can spell it out; it is written in lowercase,
        // hyphenated default form.
        Guid id = Guid.Parse("3f2504e0-4f89-11d3-9a0c-0305e82c3301");
        JsonObject row = new JsonObject
        {
            ["null"] = ReportingSqlRepository.ToJson(DBNull.Value),
            ["int"] = ReportingSqlRepository.ToJson(42),
            ["big"] = ReportingSqlRepository.ToJson(9_000_000_000L),
            ["dec"] = ReportingSqlRepository.ToJson(12.50m),
            ["bit"] = ReportingSqlRepository.ToJson(true),
            ["text"] = ReportingSqlRepository.ToJson("sql01"),
            ["bin"] = ReportingSqlRepository.ToJson(new byte[] { 1, 2, 255 }),
            ["guid"] = ReportingSqlRepository.ToJson(id),
            ["date"] = ReportingSqlRepository.ToJson(new DateTime(2024, 3, 5, 10, 0, 0, DateTimeKind.Utc)),
            ["time"] = ReportingSqlRepository.ToJson(TimeSpan.FromMinutes(90)),
        };

        // The int, long and decimal stay JSON numbers, with 12.50 keeping its trailing zero, the
        // bool stays a boolean and DBNull becomes null. Bytes, GUID, UTC DateTime and TimeSpan
        // become strings: the date in ISO 8601 with a Z suffix, and 90 minutes as "01:30:00".
        Assert.Equal(
            "{\"null\":null,\"int\":42,\"big\":9000000000,\"dec\":12.50,\"bit\":true,\"text\":\"sql01\",\"bin\":\"AQL/\"," +
            "\"guid\":\"3f2504e0-4f89-11d3-9a0c-0305e82c3301\",\"date\":\"2024-03-05T10:00:00Z\",\"time\":\"01:30:00\"}",
            row.ToJsonString());
    }

    /// <summary>
    /// An organization whose database fails adds no rows; the fan-out still answers.
    /// </summary>
    [Fact]
    public async Task FanOutSkipsAnOrganizationThatFails()
    {
        ReportingSqlRepository repository = new ReportingSqlRepository(NullLogger<ReportingSqlRepository>.Instance);

        // The short connect timeout and zero retries keep the refused connection quick. The
        // failure is absorbed, leaving an empty JSON array.
        string json = await repository.FanOutAsync(new[] { Unreachable("acme", 7) }, "SELECT 1 AS one");

        Assert.Equal("[]", json);
    }

    /// <summary>
    /// Through the service as a host resolves it: a failing organization is handled inside the
    /// repository, so the multi-org report is an empty array rather than an exception.
    /// </summary>
    [Fact]
    public async Task InstancesReportSurvivesAnOrganizationThatFails()
    {
        ServiceCollection services = new ServiceCollection();
        // Going through AddCyraVanCore tests the real wiring instead of a hand-built repository.
        services.AddCyraVanCore(RegistrationTests.Configuration());
        using ServiceProvider provider = services.BuildServiceProvider();
        using IServiceScope scope = provider.CreateScope();
        IReportingInstancesService service = scope.ServiceProvider.GetRequiredService<IReportingInstancesService>();

        // A one-hour window ending now; the unreachable organization contributes no rows.
        string json = await service.GetInstancesAsync(new[] { Unreachable("acme", 7) }, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow);

        Assert.Equal("[]", json);
    }

    /// <summary>
    /// The snapshot age is taken at the end of the window: up to 180 s is Online, older or missing
    /// is Offline with a "since" label, and a disabled instance is Disabled whatever its age.
    /// </summary>
    [Fact]
    public void InstanceRowGradesTheLastSnapshotAtTheEndOfTheWindow()
    {
        Organization org = new Organization { Id = 3, Name = "acme" };
        DateTime to = new DateTime(2024, 3, 5, 12, 0, 0, DateTimeKind.Utc);
        DateTime from = to.AddMinutes(-90);

        // Local helper that builds one row for the fixed organization and window, varying only the
        // enabled flag and the last snapshot.
        JsonObject Row(bool enabled, DateTime? last) => ReportingInstancesRepository.ToRow(org,
            new ReportingInstancesRepository.InstanceRow { ServerName = "sql01\\inst", Enabled = enabled, LastSnapshotUtc = last }, from, to);

        // Exactly 180 seconds old is still Online, so the limit is inclusive, and since stays
        // empty.
        JsonObject online = Row(true, to.AddSeconds(-180));
        Assert.Equal("Online", (string?)online["status"]);
        Assert.Equal("", (string?)online["since"]);
        // The backslash in the server name becomes a colon in sql_instance.
        Assert.Equal("sql01:inst", (string?)online["sql_instance"]);
        Assert.Equal("acme", (string?)online["organization"]);
        Assert.Equal(3, (int?)online["orgId"]);

        // Twelve minutes exceeds 180 seconds, so the row is Offline, labelled in whole minutes as
        // "12m".
        JsonObject offline = Row(true, to.AddMinutes(-12));
        Assert.Equal("Offline", (string?)offline["status"]);
        Assert.Equal("12m", (string?)offline["since"]);

        // With no snapshot the row is Offline with "> 2h", even though the window is only 90
        // minutes, and last_snapshot holds no value.
        JsonObject silent = Row(true, null);
        Assert.Equal("Offline", (string?)silent["status"]);
        Assert.Equal("> 2h", (string?)silent["since"]);
        Assert.Null(silent["last_snapshot"]);

        // A disabled instance reports Disabled even with a snapshot five seconds old.
        Assert.Equal("Disabled", (string?)Row(false, to.AddSeconds(-5))["status"]);
    }

    [Theory]
    [InlineData(null, new string[0])]
    [InlineData("", new string[0])]
    [InlineData("not json", new string[0])]
    [InlineData("[\"prod\",\" \",\"\",\"hr\"]", new[] { "prod", "hr" })]
    public void ServerTagsAndGroupNamesComeFromJsonArrays(string? json, string[] expected)
    {
        // Null, empty and non-JSON input all give an empty list rather than an exception, and
        // whitespace-only or empty entries are dropped while the rest keep their order.
        Assert.Equal(expected, ServersRepository.ParseList(json));
    }
}
