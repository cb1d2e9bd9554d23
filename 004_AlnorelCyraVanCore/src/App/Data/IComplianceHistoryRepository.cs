/*
 * Reads compliance evaluation summaries, either every summary for an organization name or a single
 * summary by id.
 */
using Alnorel.CyraVan.Core.Compliance;

namespace Alnorel.CyraVan.Core.App.Data;

public interface IComplianceHistoryRepository
{
    Task<IEnumerable<EvaluationSummary>> GetSummariesAsync(string organizationName);
    Task<EvaluationSummary> GetSummaryByIdAsync(Guid id);
}
