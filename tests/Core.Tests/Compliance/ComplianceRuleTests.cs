/*
 * Pins down the rules the compliance jobs depend on. These are column alias parsing, merging a
 * lower-level predicate or policy over the standard one, DefaultPredicate outcomes, and how policy
 * evaluation orders, scopes and limits its results. The JSON round trip of an EvaluationSummary is
 * covered as well. RowsDataSet feeds in-memory rows through DataSet's own reading path, and Rule
 * builds an enabled Expected = Actual predicate.
 */
using Alnorel.CyraVan.Core.Compliance;
using Alnorel.CyraVan.Core.Util;
using Xunit;
using static Core.Tests.Compliance.ComplianceJobTests;

namespace Core.Tests.Compliance;

/// <summary>The rules the compliance jobs rest on.</summary>
public class ComplianceRuleTests
{
    /// <summary>A data set over rows held in memory, read through DataSet's own ReadDataAsync.</summary>
    private sealed class RowsDataSet(params ComplianceObject[] rows) : DataSet
    {
        /// <summary>
        /// Only LoadData is supplied here; reading, including ReadDataAsync, stays with the base
        /// class.
        /// </summary>
        public override Task<List<ComplianceObject>> LoadData() => Task.FromResult(rows.ToList());
    }

    private static DefaultPredicate Rule(string name, string actual, string expected, string? filter = null) =>
        new("Expected = Actual", actual, expected, filter!, null!) { Name = name, Enabled = true };

    [Fact]
    public void ColumnAliasesParseAndRenameTheObjectsValues()
    {
        // Entries are split on commas and trimmed. bad, c= and =z lack a key or a value and are
        // dropped, and the later a replaces the earlier one. Only the first = splits an entry, so
        // a=w=v maps a to w=v.
        var dataSet = new InfluxDBDataSet(new InfluxConnectionInfo()) { ColumnAliases = " a = x, b=y,bad,c=,=z,a=w=v" };

        Assert.Equal(new Dictionary<string, string> { ["a"] = "w=v", ["b"] = "y" }, dataSet.ColumnAliasMap);
        Assert.Equal("y", dataSet.ResolveColumnAlias("b"));
        // B is not a key, so it comes back unchanged, and null gives null.
        Assert.Equal("B", dataSet.ResolveColumnAlias("B"));
        Assert.Null(dataSet.ResolveColumnAlias(null));

        // The constructor applies the alias map, so b is stored as y and removed under its old
        // name. The object expression joins schema and table into dbo.Orders, and the server comes
        // from sql_instance.
        var obj = new ComplianceObject(new Dictionary<string, object> { ["b"] = 1, ["schema_name"] = "dbo", ["table_name"] = "Orders", ["sql_instance"] = "SQL01" },
            "schema_name + '.' + table_name", dataSet.ColumnAliasMap);
        Assert.Equal(1, obj.Values["y"]);
        Assert.False(obj.Values.ContainsKey("b"));
        Assert.Equal(("SQL01", "dbo.Orders"), (obj.Server, obj.Object));
        // EnsureKeys adds each missing key with DBNull, so a predicate over an absent column sees
        // a null value.
        obj.EnsureKeys(["y", "z"]);
        Assert.Equal(DBNull.Value, obj.Values["z"]);
    }

    [Fact]
    public void PredicateMergeLaysTheLowerLevelOverTheStandard()
    {
        // In the merge, the client's non-null expected expression, its Enabled and its empty Tags
        // replace the standard's. Its null actual expression and null severity leave owner and
        // High in place, and Notify and Server, which the client leaves unset, come from the
        // standard.
        var standard = Rule("Owner", "owner", "'sa'");
        standard.Severity = "High";
        standard.Notify = true;
        standard.Server = "SQL01";
        var client = Rule("Owner", null!, "'dbo_admin'");
        client.Enabled = false;
        client.Severity = null!;
        client.Tags = [];

        var merged = (DefaultPredicate)standard.Merge(client);

        Assert.Equal(("'dbo_admin'", "owner", "Expected = Actual"), (merged.ExpectedExpression, merged.ActualExpression, merged.EvaluationExpression));
        Assert.False(merged.Enabled);
        Assert.Equal(("High", (bool?)true, "SQL01"), (merged.Severity, merged.Notify, merged.Server));
        Assert.Empty(merged.Tags);
        // Merge returns a new predicate; the standard keeps its own expected expression.
        Assert.Equal("'sa'", standard.ExpectedExpression);

        // Once the client sets a non-null severity, that severity wins.
        client.Severity = "Low";
        Assert.Equal("Low", standard.Merge(client).Severity);
    }

    [Fact]
    public void PolicyMergeMergesSameNamedPredicatesAndAddsTheRest()
    {
        // The same data set instance is in both policies and counts once, so with the client's
        // extra data set the merged policy holds two.
        var shared = new RowsDataSet { Id = Guid.NewGuid(), QueryName = "properties" };
        var standard = new Policy { Id = Guid.NewGuid(), Name = "Security", Enabled = true, DataSets = [shared] };
        standard.AddPredicate("properties", Rule("Owner", "owner", "'sa'"));
        var client = new Policy { Id = standard.Id, Name = "Security", Enabled = false, DataSets = [shared, new RowsDataSet { Id = Guid.NewGuid() }] };
        client.AddPredicate("properties", Rule("Owner", null!, "'dbo_admin'"));
        client.AddPredicate("jobs", Rule("JobOwner", "owner", "'sa'"));

        // Owner is under properties in both policies and is merged, while JobOwner exists only in
        // the client and is added. Enabled comes from the client, every predicate is reattached to
        // the merged policy, and the standard's own predicate map is unchanged.
        var merged = standard.Merge(client);

        Assert.False(merged.Enabled);
        Assert.Equal(2, merged.DataSets.Count);
        var owner = (DefaultPredicate)Assert.Single(merged.Predicates["properties"]);
        Assert.Equal(("'dbo_admin'", "owner"), (owner.ExpectedExpression, owner.ActualExpression));
        Assert.Equal("JobOwner", Assert.Single(merged.Predicates["jobs"]).Name);
        Assert.All(merged.Predicates.Values.SelectMany(p => p), p => Assert.Same(merged, p.Policy));
        Assert.Single(standard.Predicates);
    }

    [Fact]
    public void DefaultPredicatePassesFailsOrSkipsTheObject()
    {
        // The DBNull under state makes the third rule compare against a null value.
        var obj = Obj(("owner", "sa"), ("state", DBNull.Value));

        Assert.Equal(Outcome.Passed, Rule("Owner", "owner", "'sa'").Evaluate(obj)!.Outcome);
        Assert.Equal(Outcome.Failed, Rule("Owner", "owner", "'dbo_admin'").Evaluate(obj)!.Outcome);
        // A comparison with a null value counts as failed.
        Assert.Equal(Outcome.Failed, Rule("State", "state", "'ONLINE'").Evaluate(obj)!.Outcome);
        // A filter that leaves the object out gives no result at all.
        Assert.Null(Rule("Owner", "owner", "'sa'", "owner <> 'sa'").Evaluate(obj));
    }

    [Fact]
    public async Task PolicyEvaluationGivesSkippedErrorAndScopedResultsUpToTheLimit()
    {
        var policy = new Policy { Name = "Security" };
        // The data set has no QueryName, but each object carries properties from Obj, so the
        // predicate added under "other" matches no object and produces nothing.
        policy.DataSets.Add(new RowsDataSet(Obj(("sql_instance", "SQL01"), ("owner", "sa")), Obj(("sql_instance", "SQL02"), ("owner", "sa"))));
        var disabled = Rule("Disabled", "owner", "'sa'");
        disabled.Enabled = false;
        var scoped = Rule("OnlySql02", "owner", "'sa'");
        scoped.Server = "sql02";
        policy.AddPredicate("properties", disabled);
        policy.AddPredicate("properties", Rule("Broken", "no_such_column", "'sa'"));
        policy.AddPredicate("properties", scoped);
        policy.AddPredicate("other", Rule("OtherQuery", "owner", "'x'"));

        var results = await policy.EvaluatePreviewAsync(_ => true, 100, CancellationToken.None);

        // Results come object by object, with predicates in insertion order. A disabled predicate
        // gives Skipped, and a missing column gives Error with the column name in its message. The
        // scope on sql02 matches SQL02 despite the case difference, while SQL01 gets no result for
        // that predicate.
        Assert.Equal(["SQL01 Disabled Skipped", "SQL01 Broken Error", "SQL02 Disabled Skipped", "SQL02 Broken Error", "SQL02 OnlySql02 Passed"],
            results.Select(r => $"{r.Source!.Server} {r.Predicate!.Name} {r.Outcome}"));
        Assert.Contains("no_such_column", results[1].Message);

        // The filter drops skipped results before the limit counts, so the two errors fill the
        // limit of 2 and the passing result is cut off.
        var limited = await policy.EvaluatePreviewAsync(r => r.Outcome != Outcome.Skipped, 2, CancellationToken.None);
        Assert.Equal(["SQL01 Broken", "SQL02 Broken"], limited.Select(r => $"{r.Source!.Server} {r.Predicate!.Name}"));
    }

    [Fact]
    public void SummaryJsonRoundTripKeepsPoliciesDataSetsPredicatesAndResults()
    {
        var policy = new Policy { Id = Guid.NewGuid(), Name = "Security", Enabled = true };
        policy.DataSets.Add(new InfluxDBDataSet(new InfluxConnectionInfo()) { Id = Guid.NewGuid(), Query = "SELECT * FROM logins", QueryName = "properties", ColumnAliases = "a=b" });
        var rule = Rule("Owner", "owner", "'sa'");
        rule.Severity = "High";
        policy.AddPredicate("properties", rule);
        var summary = new EvaluationSummary();
        summary.Add(policy, [rule.Evaluate(Obj(("sql_instance", "SQL01"), ("owner", "sa"), ("size_mb", 12.5)))!]);

        // Serialize followed by Deserialize on a fresh summary rebuilds the whole graph, and an
        // empty string deserializes to null.
        var read = new EvaluationSummary().Deserialize(summary.Serialize());

        Assert.Equal((summary.Id, summary.EvaluationDate), (read.Id, read.EvaluationDate));
        var policyResult = Assert.Single(read.EvaluationResults);
        // The data set written as an InfluxDBDataSet is expected back as a SQLServerDataSet, with
        // its query, name and aliases kept.
        var dataSet = Assert.IsType<SQLServerDataSet>(Assert.Single(policyResult.Policy!.Predicates.Count == 1 ? policyResult.Policy.DataSets : []));
        Assert.Equal(("SELECT * FROM logins", "properties", "b"), (dataSet.Query, dataSet.QueryName, dataSet.ResolveColumnAlias("a")));
        var predicate = Assert.IsType<DefaultPredicate>(Assert.Single(policyResult.Policy.Predicates["properties"]));
        Assert.Equal(("Owner", "High", "'sa'", "owner"), (predicate.Name, predicate.Severity, predicate.ExpectedExpression, predicate.ActualExpression));
        var result = Assert.Single(policyResult.Results!);
        // Value types survive the round trip, so size_mb comes back as the double 12.5.
        Assert.Equal((Outcome.Passed, "SQL01", 12.5), (result.Outcome, result.Source!.Server, (double)result.Source.Values["size_mb"]));
        Assert.Null(new EvaluationSummary().Deserialize(""));
    }
}
