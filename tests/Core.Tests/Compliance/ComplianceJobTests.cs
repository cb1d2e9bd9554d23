/*
 * Runs the compliance pieces in the way a host chains them. A Policy with data sets and predicates
 * is evaluated, its results are gathered into an EvaluationSummary, and a result adapter writes
 * that summary to InfluxDB or to files, which ComplianceHistoryService then reads back.
 * EvaluateAsync builds the shared max-memory scenario on an InfluxTestDatabase. Other tests cover
 * Razor expressions in predicates, predicates created from a class name, and InfluxQueryService
 * finding instances that recently sent data, with the organization supplied through a
 * DispatchProxy.
 */
using System.Reflection;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Services;
using Alnorel.CyraVan.Core.Compliance;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Core.Tests.Compliance;

/// <summary>
/// The compliance jobs, run from the real classes the way a host joins them; InfluxDB 1.x answers
/// on 127.0.0.1:8086.
/// </summary>
public class ComplianceJobTests
{
    /// <summary>
    /// Builds an object directly from key/value pairs, with no object expression and no aliases,
    /// and tags it with the properties query name so that predicates added under "properties" are
    /// the ones evaluated against it.
    /// </summary>
    internal static ComplianceObject Obj(params (string Key, object Value)[] values) =>
        new(values.ToDictionary(v => v.Key, v => v.Value), null!, new Dictionary<string, string>()) { QueryName = "properties" };

    /// <summary>
    /// A policy whose one predicate checks that max server memory is capped, over an InfluxDB data
    /// set of two instances.
    /// </summary>
    private static async Task<(Policy Policy, IReadOnlyList<EvaluationResult> Results)> EvaluateAsync(InfluxTestDatabase db)
    {
        // Line protocol with integer fields: SQL01 reports 32768 and SQL02 reports 2147483647, the
        // largest int value.
        db.Write(
            "sqlserver_properties,sql_instance=SQL01 max_memory=32768i,sql_version=\"16.0.4135.4\" 1765670400",
            "sqlserver_properties,sql_instance=SQL02 max_memory=2147483647i,sql_version=\"15.0.2000.5\" 1765670400");

        var policy = new Policy { Id = Guid.NewGuid(), Name = "Instance configuration", Enabled = true };
        // ColumnAliases renames max_memory to max_server_memory_mb as rows are read, which is the
        // name the predicate checks.
        policy.DataSets.Add(new InfluxDBDataSet(db.ConnectionInfo)
        {
            Id = Guid.NewGuid(),
            Query = "SELECT LAST(max_memory) AS max_memory FROM sqlserver_properties GROUP BY sql_instance",
            QueryName = "properties",
            ColumnAliases = "max_memory=max_server_memory_mb",
        });
        // Actual <= Expected against 65536: for SQL01, 32768 <= 65536 passes; for SQL02,
        // 2147483647 <= 65536 fails.
        policy.AddPredicate("properties", new DefaultPredicate("Actual <= Expected", "max_server_memory_mb", "65536", null!, null!)
        {
            Id = Guid.NewGuid(), Name = "MaxMemoryCapped", Enabled = true, Severity = "High",
        });

        // The filter accepts every result, up to a limit of 100.
        return (policy, await policy.EvaluatePreviewAsync(_ => true, 100, CancellationToken.None));
    }

    [Fact]
    public async Task PolicyEvaluatedOverInfluxDataSetGivesResultsAndSummary()
    {
        using var db = new InfluxTestDatabase();

        var (policy, results) = await EvaluateAsync(db);
        var summary = new EvaluationSummary();
        summary.Add(policy, results.ToList());

        // Results are keyed by server name so that each instance's outcome can be checked
        // separately.
        var byServer = summary.EvaluationResults.Single().Results!.ToDictionary(r => r.Source!.Server!);
        Assert.Equal(Outcome.Passed, byServer["SQL01"].Outcome);
        Assert.Equal(Outcome.Failed, byServer["SQL02"].Outcome);
        // Actual keeps the long read from the integer field rather than a converted or formatted
        // value.
        Assert.Equal(2147483647L, byServer["SQL02"].Actual);
        Assert.Equal("max_server_memory_mb", byServer["SQL02"].PropertyName);
        // A result's predicate points back to the very Policy instance that was evaluated.
        Assert.Same(policy, byServer["SQL02"].Predicate!.Policy);
    }

    [Fact]
    public async Task InfluxAdapterWritesCountsPerServerThatReadBack()
    {
        using var db = new InfluxTestDatabase();
        var (policy, results) = await EvaluateAsync(db);
        var summary = new EvaluationSummary();
        summary.Add(policy, results.ToList());

        // Writes the summary into the compliance_results measurement; any write problems come back
        // through the out list, which must stay empty.
        new InfluxDBEvaluationResultAdapter(summary, db.ConnectionInfo, "compliance_results").Save(out var errors);

        Assert.Empty(errors);
        // InfluxQL puts time in column 0, so Server, SuccessCount, FailureCount, ID and Policy are
        // columns 1 to 5 of each row read below.
        var series = db.Query("SELECT \"Server\", \"SuccessCount\", \"FailureCount\", \"ID\", \"Policy\" FROM compliance_results")
            .GetProperty("results")[0].GetProperty("series")[0];
        var rows = series.GetProperty("values").EnumerateArray()
            .ToDictionary(v => v[1].GetString()!, v => (Success: v[2].GetInt32(), Failure: v[3].GetInt32(), Id: v[4].GetString(), Policy: v[5].GetString()));
        // SQL01 passed its single predicate, giving 1 success and 0 failures; SQL02 failed it,
        // giving 0 and 1. The ID column carries the summary's Id.
        Assert.Equal((1, 0), (rows["SQL01"].Success, rows["SQL01"].Failure));
        Assert.Equal((0, 1), (rows["SQL02"].Success, rows["SQL02"].Failure));
        Assert.Equal(summary.Id.ToString(), rows["SQL02"].Id);
        Assert.Equal("Instance configuration", rows["SQL02"].Policy);
    }

    [Fact]
    public async Task FileAdapterWritesSummaryThatComplianceHistoryReadsBack()
    {
        // A unique folder per run keeps summaries from other runs out of the single-summary
        // assertion.
        var folder = Path.Combine(Path.GetTempPath(), "cyravan-history-" + Guid.NewGuid().ToString("N"));
        var policy = new Policy { Id = Guid.NewGuid(), Name = "Database ownership", Enabled = true };
        var predicate = new DefaultPredicate("Expected = Actual", "owner", "'sa'", null!, null!) { Name = "OwnerIsSa", Enabled = true };
        policy.AddPredicate("properties", predicate);
        var summary = new EvaluationSummary();
        // One passing result, because owner sa equals the expected literal 'sa'.
        summary.Add(policy, [predicate.Evaluate(Obj(("sql_instance", "SQL01"), ("owner", "sa")))!]);
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["ComplianceHistorySavePath"] = folder }).Build();
        try
        {
            // The adapter is given the folder directly, and the history repository gets it through
            // the ComplianceHistorySavePath setting, so what one writes the other reads.
            new FileEvaluationResultAdapter(summary, "acme", folder).Save(out var errors);
            var history = new ComplianceHistoryService(configuration, new ComplianceHistoryRepository(configuration, NullLogger<ComplianceHistoryRepository>.Instance));

            Assert.Empty(errors);
            var read = Assert.Single(await history.GetSummariesAsync("acme"));
            Assert.Equal(summary.Id, read.Id);
            Assert.Equal("Database ownership", read.EvaluationResults.Single().Policy!.Name);
            Assert.Equal(Outcome.Passed, read.EvaluationResults.Single().Results!.Single().Outcome);
            Assert.Equal(summary.Id, (await history.GetSummaryByIdAsync(summary.Id))!.Id);
            // Reading is filtered by organization name, so "other" gets nothing.
            Assert.Empty(await history.GetSummariesAsync("other"));
        }
        finally
        {
            // The adapter ends the folder with a backslash, which is part of the name on Linux.
            foreach (var dir in new[] { folder, folder + "\\" }.Where(Directory.Exists))
                Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void DefaultPredicateRendersRazorExpressionsWithEachObject()
    {
        // Expected is a Razor template whose @Model.Data.Values lookup is rendered for each object
        // and then quoted as a literal.
        var predicate = new DefaultPredicate("Expected = Actual", "owner", "'@Model.Data.Values[\"expected_owner\"]'", null!, null!) { Name = "Owner" };

        var first = predicate.Evaluate(Obj(("owner", "sa"), ("expected_owner", "sa")))!;
        // The second object reuses the compiled template with its own values.
        var second = predicate.Evaluate(Obj(("owner", "sa"), ("expected_owner", "dbo_admin")))!;

        // For the first object, the rendered sa equals owner sa, so it passes. For the second,
        // dbo_admin differs from sa, so it fails, and Expected holds the value rendered for that
        // object.
        Assert.Equal((Outcome.Passed, (object)"sa"), (first.Outcome, first.Expected!));
        Assert.Equal((Outcome.Failed, (object)"dbo_admin"), (second.Outcome, second.Expected!));
        Assert.Equal("owner", first.PropertyName);
    }

    [Fact]
    public void VersionCheckPredicateIsMadeByClassNameAndEvaluates()
    {
        // GetByClassName creates the predicate from its type name, and the caller fills in the
        // expressions afterwards as shown.
        var check = Assert.IsType<VersionCheckPredicate>(Predicate.GetByClassName("VersionCheckPredicate"));
        // As DatabasePolicyDataAdapter fills a predicate found by class name.
        check.EvaluationExpression = null!;
        check.ActualExpression = "true";
        // The version check is on the expected side and renders true only when product_version is
        // above 15.0.4153.1. It is compared with ActualExpression "true", so 16.0.4135.4 passes
        // and 15.0.2000.5 fails.
        check.ExpectedExpression = "@PredicateExtensions.IsVersionGreaterThan((string)Model.Data.Values[\"product_version\"], \"15.0.4153.1\")";
        check.PropertyName = null!;

        Assert.Equal(Outcome.Passed, check.Evaluate(Obj(("product_version", "16.0.4135.4"))).Outcome);
        Assert.Equal(Outcome.Failed, check.Evaluate(Obj(("product_version", "15.0.2000.5"))).Outcome);
        Assert.Equal("VersionCheckPredicate", check.ClassName);
    }

    [Fact]
    public async Task InfluxQueryServiceReturnsInstancesThatRecentlySentData()
    {
        using var db = new InfluxTestDatabase();
        // Line protocol escapes spaces in tag values with a backslash, so the pool name reads back
        // as <No Pool>.
        db.Write("sqlserver_performance,sql_instance=SQL01,database_name=Sales,elastic_pool_name=<No\\ Pool>,instance=Total,counter=Active\\ Transactions value=3");
        // DispatchProxy.Create returns an IOrganizationsRepository whose every call goes to
        // OrganizationsByName.Invoke; the object is cast to that class to set the organization it
        // answers with.
        var organizations = DispatchProxy.Create<IOrganizationsRepository, OrganizationsByName>();
        ((OrganizationsByName)(object)organizations).Organization = new Organization { Name = "acme", InfluxConnectionInfo = db.ConnectionInfo };

        var recent = Assert.Single(await new InfluxQueryService(organizations).GetRecentInstancesDataReceivedAsync("acme"));

        Assert.Equal(("SQL01", "Sales", "<No Pool>"), (recent.Server, recent.Database, recent.Object));
        Assert.Equal(3L, recent.Values["value"]);
    }

    /// <summary>The organizations repository, answering GetAsync(name) only.</summary>
    public class OrganizationsByName : DispatchProxy
    {
        public Organization Organization = null!;

        /// <summary>
        /// Only GetAsync with the matching name is answered, as a completed task; any other method
        /// or name throws NotSupportedException, so an unexpected repository call fails the test.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod!.Name == nameof(IOrganizationsRepository.GetAsync) && args![0] is string name && name == Organization.Name
                ? Task.FromResult(Organization)
                : throw new NotSupportedException(targetMethod.Name);
    }
}
