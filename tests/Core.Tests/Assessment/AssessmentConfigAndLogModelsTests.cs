/*
 * Checks that the assessment YAML config loads and that the log-analysis records bind from JSON. A
 * well-formed file yields queries and charts with defaults filled in, while a broken or absent
 * file yields an empty config rather than an exception. LogSummary and CodeFix bind from camelCase
 * JSON through the web serializer defaults.
 */
using System.Text.Json;
using Alnorel.CyraVan.Core.LogAnalysis;
using Alnorel.CyraVan.Core.Util;
using Xunit;

namespace Core.Tests.Assessment;

public class AssessmentConfigAndLogModelsTests
{
    [Fact]
    public void AssessmentConfigYaml_Load_ReadsQueriesAndCharts()
    {
        string path = Path.GetTempFileName();
        // Kebab-case keys map to properties, and unknown-key shows that an extra key does not stop
        // loading. The chart sets no size, so the expected 1000 by 500 are the loader's defaults.
        File.WriteAllText(path, """
            grafana-url: http://127.0.0.1:3000
            unknown-key: ignored
            queries:
              cpu: SELECT mean("value") FROM "sqlserver_performance" WHERE "sql_instance" = '{instance}'
            charts:
              - name: CPU
                section: Performance
                engine-edition: "3, 5, x"
                dashboard-code: qpilot-cpu
                panel-id: 7
            """);
        try
        {
            AssessmentConfigYaml yaml = AssessmentConfigYaml.Load(path);

            Assert.Equal("http://127.0.0.1:3000", yaml.GrafanaUrl);
            Assert.StartsWith("SELECT mean", yaml.Queries["cpu"]);
            AssessmentChartYaml chart = Assert.Single(yaml.Charts);
            Assert.Equal(("CPU", "Performance", "qpilot-cpu", 7, 1000, 500),
                (chart.Name, chart.Section, chart.DashboardCode, chart.PanelId, chart.Width, chart.Height));
            // engine-edition "3, 5, x" acts as a list: 5 is in it and 4 is not, a null edition
            // matches nothing, and the non-numeric x raises no error.
            Assert.True(chart.Matches(5));
            Assert.False(chart.Matches(4));
            Assert.False(chart.Matches(null));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void AssessmentConfigYaml_Load_GivesAnEmptyConfigForAMissingOrBrokenFile()
    {
        string broken = Path.GetTempFileName();
        // An unclosed flow sequence makes this YAML invalid; the second path in the loop names no
        // file at all.
        File.WriteAllText(broken, "charts: [ {");
        try
        {
            foreach (string path in new[] { broken, broken + ".missing" })
            {
                AssessmentConfigYaml yaml = AssessmentConfigYaml.Load(path);
                Assert.Empty(yaml.Charts);
                Assert.Empty(yaml.Queries);
            }
        }
        finally { File.Delete(broken); }
    }

    [Fact]
    public void LogAnalysisModels_ParseFromJson()
    {
        // The web defaults give camelCase names and case-insensitive matching, which the
        // lower-camel JSON keys need.
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var summaries = JsonSerializer.Deserialize<List<LogSummary>>("""
            [{"database":"CyraVanLogs","level":"Error","component":"Scheduler","logger":null,
              "message":"Timeout expired","exception":"System.TimeoutException","occurrenceCount":12,
              "firstSeen":"2026-12-01T08:00:00Z","lastSeen":"2026-12-02T09:30:00Z"}]
            """, web)!;
        var fix = JsonSerializer.Deserialize<CodeFix>("""
            {"repository":"agent","filePath":"src/Worker.cs","originalCodeSnippet":"a();","newCodeSnippet":null,"title":"Retry","explanation":"x"}
            """, web)!;

        LogSummary s = Assert.Single(summaries);
        // Equal against a freshly built LogSummary compares all nine fields at once; the null
        // logger and the Utc kind of the Z-suffixed timestamps must come through unchanged.
        Assert.Equal(new LogSummary("CyraVanLogs", "Error", "Scheduler", null, "Timeout expired", "System.TimeoutException", 12,
            new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc), new DateTime(2026, 12, 2, 9, 30, 0, DateTimeKind.Utc)), s);
        Assert.Equal(("src/Worker.cs", null, "Retry"), (fix.FilePath, fix.NewCodeSnippet, fix.Title));
    }
}
