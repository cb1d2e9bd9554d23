using Alnorel.CyraVan.Core.App.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Core.Tests.Assessment;

/// <summary>
/// The SQL Server side of the assessment and QPilot data layers, up to where a server is needed.
/// </summary>
public class AssessmentDataLayerTests
{
    private static readonly IConfiguration NoCentralDatabase = new ConfigurationBuilder().Build();

    [Fact]
    public async Task AssessmentData_RefusesUnsafeTableNames_AndNeedsTheCentralDatabase()
    {
        var repository = new AssessmentDataRepository(NoCentralDatabase, NullLogger<AssessmentDataRepository>.Instance);

        // The table name is spliced into the SQL text, so it is checked before any connection.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.GetComplianceTableAsync("acme", "qHostInfo]; DROP TABLE x--"));
        await Assert.ThrowsAsync<ArgumentException>(() => repository.GetQueryResultAsync("acme", "compliance.qHostInfo", "SQL01:PROD"));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => repository.GetInstancesNamesAsync("acme"));
        Assert.Contains("no central connection string", error.Message);
    }

    [Fact]
    public async Task QPilotUsage_WithoutTheCentralDatabase_IsSkippedWithoutError()
    {
        var repository = new QPilotUsageRepository(NoCentralDatabase, NullLogger<QPilotUsageRepository>.Instance);

        await repository.TrackAsync("acme", "alice", "issue", 120, 40);
        await repository.TrackAsync("  ", "alice", "issue");
    }
}
