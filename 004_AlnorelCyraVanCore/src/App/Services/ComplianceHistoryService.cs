/*
 * Passes compliance evaluation summary queries straight to the history repository: either all
 * summaries for an organization or a single summary by id.
 */
using Microsoft.Extensions.Configuration;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.Compliance;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace Alnorel.CyraVan.Core.App.Services
{
    public class ComplianceHistoryService : IComplianceHistoryService
    {
        private readonly IConfiguration _configuration;
        private readonly IComplianceHistoryRepository _complianceHistoryRepository;

        public ComplianceHistoryService(IConfiguration configuration, IComplianceHistoryRepository complianceHistoryRepository)
        {
            _configuration = configuration;
            _complianceHistoryRepository = complianceHistoryRepository;
        }

        /// <summary>
        /// Filtering by organization is left to the repository, and nothing is validated here.
        /// </summary>
        public async Task<IEnumerable<EvaluationSummary>> GetSummariesAsync(string organizationName)
        {
            return await _complianceHistoryRepository.GetSummariesAsync(organizationName);
        }

        /// <summary>
        /// The repository result comes back unchanged, so whatever it yields for an unknown id
        /// reaches the caller as is.
        /// </summary>
        public async Task<EvaluationSummary> GetSummaryByIdAsync(Guid id)
        {
            return await _complianceHistoryRepository.GetSummaryByIdAsync(id);
        }
    }
}
