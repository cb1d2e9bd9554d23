using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Alnorel.CyraVan.Core.Compliance;
using System.Data.SqlTypes;
using System.Text.Json;

namespace Alnorel.CyraVan.Core.App.Services
{
    /// <summary>
    /// Read access to stored compliance evaluation summaries.
    /// </summary>
    public interface IComplianceHistoryService
    {
        /// <summary>
        /// Gets all evaluation summaries for an organization.
        /// </summary>
        Task<IEnumerable<EvaluationSummary>> GetSummariesAsync(string organizationName);

        /// <summary>
        /// Gets a specific evaluation summary by ID.
        /// </summary>
        Task<EvaluationSummary?> GetSummaryByIdAsync(Guid id);
    }
}
