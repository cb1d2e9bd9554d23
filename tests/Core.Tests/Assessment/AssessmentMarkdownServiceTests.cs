/*
 * Runs AssessmentMarkdownService through the core's own dependency registration, with
 * IAssessmentDataRepository answered by GivenData, an in-memory class backed by lists and tables.
 * Estate builds a two-instance estate with server properties, host info and five open issues.
 * Service builds a configuration with its output folder, a Chromium path and a zero inter-query
 * delay, and lets each test override keys such as thresholds or instance limits. Tests that only
 * need markdown set the Chromium path to /bin/false, which makes PDF rendering fail.
 */
using Alnorel.CyraVan.Core.App;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Services;
using Alnorel.CyraVan.Core.Compliance;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Core.Tests.Assessment;

/// <summary>
/// The assessment run of AssessmentMarkdownService from data handed to its data layer. One class,
/// so the runs (which share AssessmentDataService's static flag) do not overlap.
/// </summary>
public class AssessmentMarkdownServiceTests : IDisposable
{
    /// <summary>
    /// xunit creates the class once per test, so each test gets its own empty folder, and the
    /// no-instances test relies on that.
    /// </summary>
    private readonly string _outDir = Directory.CreateTempSubdirectory("assessment-").FullName;

    public void Dispose() => Directory.Delete(_outDir, true);

    /// <summary>The data layer as the central and organization databases would answer it.</summary>
    private sealed class GivenData : IAssessmentDataRepository
    {
        /// <summary>
        /// Instances use the server:instance form, while the issues name servers with a backslash.
        /// </summary>
        public List<string> Instances = new() { "SQL01:PROD", "SQL02:DEV" };
        public List<Dictionary<string, object>> Issues = new();
        /// <summary>
        /// Case-insensitive, so a table requested in another casing is still found. A name without
        /// a table throws KeyNotFoundException from the indexer in GetQueryResultAsync and
        /// GetComplianceTableAsync.
        /// </summary>
        public Dictionary<string, List<Dictionary<string, object>>> Tables = new(StringComparer.OrdinalIgnoreCase);

        public string ControlInstance { get; set; } = null!;
        /// <summary>
        /// Core query names are the keys of Tables, so each filled table is one core query, and
        /// there are no always-on queries.
        /// </summary>
        public IEnumerable<string> CoreQueryNames => Tables.Keys;
        public IEnumerable<string> AlwaysOnQueryNames => Array.Empty<string>();

        public Task<IReadOnlyList<string>> GetInstancesNamesAsync(string orgName, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<string>>(Instances);
        public Task<IReadOnlyList<string>> GetInstancesNamesWithDatabasesAsync(string orgName, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<string>>(Instances);
        public Task<List<Dictionary<string, object>>> GetOpenIssuesAsync(string orgName, CancellationToken ct = default) => Task.FromResult(Issues);
        public Task<List<Dictionary<string, object>>> GetQueryResultAsync(string orgName, string name, string instance, CancellationToken ct = default)
            => Task.FromResult(Tables[name].Where(r => (string)r["sql_instance"] == instance).ToList());
        /// <summary>
        /// Each instance reports a single maintenance check name and empty backup, job and log
        /// lists.
        /// </summary>
        public Task<List<string>> GetInfluxMaintananceCheckNamesAsync(string orgName, string instance) => Task.FromResult(new List<string> { "master" });
        public Task<List<string>> GetInfluxMaintananceBackupNamesAsync(string orgName, string instance) => Task.FromResult(new List<string>());
        public Task<List<string>> GetInfluxMaintananceAgentJobNamesAsync(string orgName, string instance) => Task.FromResult(new List<string>());
        public Task<List<string>> GetInfluxMaintananceLogNamesAsync(string orgName, string instance) => Task.FromResult(new List<string>());
        public Task<List<Dictionary<string, object>>> GetComplianceTableAsync(string orgName, string tableName, CancellationToken ct = default) => Task.FromResult(Tables[tableName]);
        public Task<List<string>> GetEnabledServerNamesAsync(string orgName, CancellationToken ct = default) => Task.FromResult(Instances);
        public Task<Dictionary<string, int>> GetEngineEditionsByInstanceAsync(string orgName, CancellationToken ct = default) => Task.FromResult(new Dictionary<string, int>());
        public Task<List<ComplianceObject>> GetInfluxRowsAsync(string orgName, string influxQl, CancellationToken ct = default) => Task.FromResult(new List<ComplianceObject>());
        public Task<Organization> GetOrganizationAsync(string orgName, CancellationToken ct = default) => Task.FromResult(new Organization { Name = orgName });
    }

    private static Dictionary<string, object> Row(params (string Key, object Value)[] cells)
        => cells.ToDictionary(c => c.Key, c => c.Value, StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, object> Issue(string title, string severity, string server)
        => Row(("title", title), ("description", ""), ("severity", severity), ("server_name", server));

    private static GivenData Estate()
    {
        var data = new GivenData();
        // Both instances have server properties, but qHostInfo has a row for SQL01:PROD only.
        data.Tables["qServerProperties"] = new()
        {
            Row(("sql_instance", "SQL01:PROD"), ("edition", "Enterprise Edition"), ("product_version", "16.0.4125.3"), ("cpu_count", 8)),
            Row(("sql_instance", "SQL02:DEV"), ("edition", "Developer Edition"), ("product_version", "15.0.2000.5"), ("cpu_count", 4)),
        };
        data.Tables["qHostInfo"] = new() { Row(("sql_instance", "SQL01:PROD"), ("host_platform", "Linux")) };
        // The two backup issues differ only in database name and day count, which the grouping
        // test expects to merge. Severities span Critical, High, Medium and Low.
        data.Issues = new()
        {
            Issue("Index fragmentation on 'dbo.Orders'", "Low", "SQL02\\DEV"),
            Issue("Low free space on volume D:", "Critical", "SQL01\\PROD"),
            Issue("Database 'sales' has no full backup for 9 days", "High", "SQL01\\PROD"),
            Issue("Database 'hr' has no full backup for 12 days", "High", "SQL02\\DEV"),
            Issue("Disk latency above 40 ms", "Medium", "SQL01\\PROD"),
        };
        return data;
    }

    private IAssessmentMarkdownService Service(IAssessmentDataRepository data, params (string Key, string Value)[] settings)
    {
        // InterQueryDelayMs is 0, so no pause is configured between queries.
        var values = new Dictionary<string, string?>
        {
            ["QPilotAssessment:OutputFolder"] = _outDir,
            ["QPilotAssessment:ChromiumPath"] = "/usr/bin/chromium",
            ["QPilotAssessment:InterQueryDelayMs"] = "0",
        };
        // Test settings overwrite the defaults with the same key, for example the Chromium path.
        foreach (var (key, value) in settings) values[key] = value;
        IConfiguration config = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        // The core's own registration, with the data layer answering from the given data.
        IServiceCollection services = new ServiceCollection().AddCyraVanCore(config);
        // Registered after AddCyraVanCore, so it is the last registration of the repository and
        // the one GetRequiredService resolves.
        services.AddScoped<IAssessmentDataRepository>(_ => data);
        return services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IAssessmentMarkdownService>();
    }

    [Fact]
    public async Task Generate_BuildsMarkdownAndPdfFromTheData()
    {
        // Uses the default Chromium path, so this test needs Chromium at /usr/bin/chromium.
        AssessmentResult result = await Service(Estate()).GenerateAssessmentAsync("acme", "Alice");

        Assert.True(result.PdfSucceeded, "PDF rendering through Chromium failed");
        Assert.False(result.ConciseMode);
        // Only the first four characters are compared, the PDF file signature.
        Assert.StartsWith("%PDF", File.ReadAllText(result.PdfPath)[..4]);
        Assert.Equal(result.Markdown, File.ReadAllText(result.MarkdownPath));
        Assert.Contains("# Acme SQL Server Assessment - Executive Summary", result.Markdown);
        // The preparer name is expected in upper case.
        Assert.Contains("**Prepared by:** ALICE", result.Markdown);
        Assert.Contains("Most findings concentrate on Capacity & Disk.", result.Markdown);
        // Every instance's rows reach the report, so each instance gets its specification line.
        Assert.Contains("Enterprise Edition · 8 CPUs · 16.0.4125.3", result.Markdown);
        Assert.Contains("Developer Edition · 4 CPUs · 15.0.2000.5", result.Markdown);
    }

    [Fact]
    public async Task Generate_BuildsTheReportWhenForced_AndReportsAPdfWrittenAtTheThreshold()
    {
        // Forcing the length choice still builds the document.
        string md = (await Service(Estate(), ("QPilotAssessment:ChromiumPath", "/bin/false"))
            .GenerateAssessmentAsync("acme", forceConcise: true)).Markdown;
        Assert.Contains("# Acme SQL Server Assessment - Executive Summary", md);
        Assert.Contains("Low free space on volume D:", md);

        // At the concise threshold a rendered PDF is reported as succeeded, at its own path.
        AssessmentResult result = await Service(Estate(), ("QPilotAssessment:ConciseModeInstanceThreshold", "2"))
            .GenerateAssessmentAsync("acme");
        // With two instances and a threshold of 2 the run is concise, yet a successful render
        // keeps the .pdf path.
        Assert.True(result.PdfSucceeded);
        Assert.EndsWith(".pdf", result.PdfPath);
        Assert.True(File.Exists(result.PdfPath));
    }

    [Fact]
    public async Task Generate_GroupsIssuesByTitle_CategorizesThem_AndOrdersBySeverity()
    {
        string md = (await Service(Estate(), ("QPilotAssessment:ChromiumPath", "/bin/false")).GenerateAssessmentAsync("acme")).Markdown;

        // The two backup issues differ only in names and numbers: one row, counted twice, both servers.
        Assert.Contains("<td>Maintenance &amp; Integrity</td><td>Database &#39;sales&#39; has no full backup for 9 days</td><td>SQL01\\PROD, SQL02\\DEV</td><td>2</td>", md);
        // The hr issue is merged into the sales row, so its own title never appears. Quotes and
        // ampersands are HTML-encoded in the table cells.
        Assert.DoesNotContain("Database &#39;hr&#39;", md);
        // The first matching keyword rule wins: "disk latency" is Capacity & Disk, not Performance.
        Assert.Contains("<td>Capacity &amp; Disk</td><td>Disk latency above 40 ms</td>", md);
        Assert.Contains("<td>Indexing</td><td>Index fragmentation", md);
        // The first position of each title must rise from Critical to High to Medium to Low.
        int critical = md.IndexOf("Low free space"), high = md.IndexOf("no full backup"),
            medium = md.IndexOf("Disk latency above"), low = md.IndexOf("Index fragmentation");
        Assert.True(critical < high && high < medium && medium < low, "issues are not in severity order");
        // 4 distinct issues in the donut; categories in their fixed rank order in the legend.
        Assert.Contains(">4</text>", md);
        Assert.True(md.IndexOf("Capacity & Disk <b>2</b>") < md.IndexOf("Maintenance & Integrity <b>1</b>"));
    }

    [Fact]
    public async Task Generate_WhenThePdfFails_ReturnsTheMarkdownAsConciseOutput()
    {
        // With rendering failed, the run reports concise mode, and the path points to an .html
        // file while the markdown is still written.
        AssessmentResult result = await Service(Estate(), ("QPilotAssessment:ChromiumPath", "/bin/false")).GenerateAssessmentAsync("acme");

        Assert.True(result.PdfAttempted);
        Assert.False(result.PdfSucceeded);
        Assert.True(result.ConciseMode);
        Assert.EndsWith(".html", result.PdfPath);
        Assert.True(File.Exists(result.MarkdownPath));
    }

    /// <summary>
    /// Threshold 3 with 2 instances is not concise, and threshold 2 with 2 is concise, so the check
    /// is at-or-above. With no setting, 10 instances are concise, so the default is at most 10.
    /// </summary>
    [Theory]
    [InlineData("3", 2, false)]
    [InlineData("2", 2, true)]
    [InlineData(null, 10, true)] // default threshold
    public async Task Generate_GoesConciseFromTheInstanceThreshold(string? threshold, int instances, bool concise)
    {
        var data = Estate();
        // Names run SQL01:PROD, SQL02:PROD and so on, formatted with two digits.
        data.Instances = Enumerable.Range(1, instances).Select(i => $"SQL{i:00}:PROD").ToList();
        var settings = new List<(string, string)> { ("QPilotAssessment:ChromiumPath", "/bin/false") };
        if (threshold != null) settings.Add(("QPilotAssessment:ConciseModeInstanceThreshold", threshold));

        await Service(data, settings.ToArray()).GenerateAssessmentAsync("acme");

        // The result is read from the static flag the run leaves set, not from the returned
        // AssessmentResult.
        Assert.Equal(concise, AssessmentDataService.ForceConciseMode);
    }

    [Fact]
    public async Task Generate_CapsInstancesAtTheBudget_AndRefusesABudgetBelowTheMinimum()
    {
        var data = Estate();
        // Three instances against a MaxInstances of 2: the first two get sections and the third is
        // dropped.
        data.Instances = new() { "SQL01:PROD", "SQL02:DEV", "SQL03:TEST" };

        string md = (await Service(data, ("QPilotAssessment:ChromiumPath", "/bin/false"), ("QPilotAssessment:MaxInstances", "2"))
            .GenerateAssessmentAsync("acme")).Markdown;
        Assert.Contains("<h3>SQL02:DEV</h3>", md);
        Assert.DoesNotContain("<h3>SQL03:TEST</h3>", md);

        // A MinInstances of 3 above a MaxInstances of 2 makes the run throw
        // InvalidOperationException.
        var refused = Service(data, ("QPilotAssessment:MaxInstances", "2"), ("QPilotAssessment:MinInstances", "3"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => refused.GenerateAssessmentAsync("acme"));
    }

    [Fact]
    public async Task Generate_WithNoInstances_ReturnsEmptyMarkdownAndWritesNothing()
    {
        var data = Estate();
        // Clearing Instances empties both instance lists, because both methods return the same
        // list.
        data.Instances.Clear();

        AssessmentResult result = await Service(data).GenerateAssessmentAsync("acme");

        Assert.Equal("", result.Markdown);
        Assert.False(result.PdfAttempted);
        // The output folder stays empty, without even an empty markdown file.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_outDir));
    }
}
