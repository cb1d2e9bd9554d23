using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Services
{
    /// <summary>
    /// Produces an AssessmentResult rather than a plain string; forceConcise null leaves the length
    /// choice to the implementation.
    /// </summary>
    public interface IAssessmentMarkdownService
    {
        /// <summary>
        /// Generates a Markdown assessment preserving SQL Server meta-data wording.
        /// </summary>
        /// <param name="organizationName">Tenant/organization key used to query data.</param>
        /// <param name="userName">Optional user identity for OpenAI caching.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task<AssessmentResult> GenerateAssessmentAsync(
            string organizationName,
            string? userName = null,
            CancellationToken cancellationToken = default,
            bool? forceConcise = null);
    }
}
