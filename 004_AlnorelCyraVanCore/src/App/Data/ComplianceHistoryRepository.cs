/*
 * Reads saved evaluation summaries from JSON files kept under a configured folder, with one
 * subfolder per organization and each file named by its evaluation result GUID. GetSummariesAsync
 * lists an organization's folder and passes each file's GUID to GetSummaryByIdAsync, which
 * searches the whole history tree for that file and deserializes it. Both methods overwrite the
 * shared JsonPath field, which is used for the directory calls and for log messages. Errors inside
 * the read paths are logged rather than thrown.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Alnorel.CyraVan.Core.Compliance;

namespace Alnorel.CyraVan.Core.App.Data;

public class ComplianceHistoryRepository : IComplianceHistoryRepository
{
    #region Objects
    private readonly IConfiguration _configuration;
    private readonly ILogger<ComplianceHistoryRepository> _logger;
    private readonly string ComplianceHistoryPath;
    #endregion Objects

    private string JsonPath { get; set; }

    public ComplianceHistoryRepository(IConfiguration configuration, ILogger<ComplianceHistoryRepository> logger)
    {
        #region Setup local execution context
        _configuration = configuration;
        _logger = logger;

        // Adds a trailing backslash when missing, so C:\history becomes C:\history\; an absent or
        // empty setting makes construction throw.
        ComplianceHistoryPath = _configuration["ComplianceHistorySavePath"]!.Last().Equals('\\') ? _configuration["ComplianceHistorySavePath"]! : _configuration["ComplianceHistorySavePath"]! + "\\";
        #endregion Setup local execution context
    }

    public async Task<IEnumerable<EvaluationSummary>> GetSummariesAsync(string organizationName)
    {
        // Runs outside the try, so an empty organization name throws from Last instead of being
        // logged.
        organizationName = organizationName.Last().Equals('/') ? organizationName : organizationName + "/";
        List<EvaluationSummary> evaluationSummaries = [];

        try
        {
            JsonPath = Path.Combine(ComplianceHistoryPath, organizationName);
            var evaluationFiles = Directory.EnumerateFiles(JsonPath);
            foreach (var file in evaluationFiles)
            {
                try
                {
                    // A file name that is not a GUID throws here and is logged and skipped; a null
                    // from GetSummaryByIdAsync is added as is.
                    Guid evaluationResultId = new Guid(Path.GetFileNameWithoutExtension(file));
                    evaluationSummaries.Add(await GetSummaryByIdAsync(evaluationResultId));
                }
                catch (Exception ex)
                {
                    _logger!.LogError("Error reading file " + file, ex);
                }
            }
        }
        catch (Exception ex)
        {
            _logger!.LogError("Fatal error encountered while retrieving Summaries from " + JsonPath, ex);
        }


        return evaluationSummaries;
    }

    public async Task<EvaluationSummary> GetSummaryByIdAsync(Guid id)
    {
        var summary = new EvaluationSummary();
        try
        {
            JsonPath = Path.Combine(ComplianceHistoryPath);

            // Searches every organization's subfolder; if the same GUID exists twice, the first
            // path returned wins.
            var files = Directory.GetFiles(JsonPath, $"{id}.json", SearchOption.AllDirectories);
            var file = files.FirstOrDefault();

            if (!string.IsNullOrEmpty(file))
            {
                var json = await File.ReadAllTextAsync(file);
                summary = summary.Deserialize(json);
                return summary;
            }
        }
        catch (Exception ex)
        {
            _logger!.LogError("Fatal error encountered while retrieving summaries from " + JsonPath, ex);
        }

        return null;
    }
}
