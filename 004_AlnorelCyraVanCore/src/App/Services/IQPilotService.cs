/*
 * Declares prompt calls that each return the reply as a string. Query optimization takes a query
 * hash, server and database, with optional query text. Health check takes a dashboard uid. Others
 * cover issue resolution, job logs, log analysis, assessment sections and narratives, a test call,
 * and predefined dashboard prompts with variables. Every method except AskLogAnalysisAsync accepts
 * an optional user name.
 */
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Services
{
    public interface IQPilotService
    {
        Task<string> AskQueryOptimizationAsync(
            string orgName,
            string queryHash,
            string serverName,
            string databaseName,
            string? queryText = null,
            string? userName = null);

        /// <summary>
        /// Has exactly the same parameters and defaults as AskQueryOptimizationAsync.
        /// </summary>
        Task<string> AskQueryOptimizationInternalAsync(
            string orgName,
            string queryHash,
            string serverName,
            string databaseName,
            string? queryText = null,
            string? userName = null);

        Task<string> AskHealthCheckAsync(
            string orgName,
            string dashboardUid,
            string? userName = null);

        /// <summary>
        /// Has exactly the same parameters and defaults as AskHealthCheckAsync.
        /// </summary>
        Task<string> AskHealthCheckInternalAsync(
            string orgName,
            string dashboardUid,
            string? userName = null);

        Task<string> AskIssueResolutionAsync(
            string orgName,
            string issueId,
            string? userName = null);

        Task<string> AskJobLogAsync(
            string orgName,
            JobLog log,
            string? userName = null);

        /// <summary>
        /// The only method here without a userName parameter; the caller supplies the prompt string
        /// directly.
        /// </summary>
        Task<string> AskLogAnalysisAsync(
            string orgName,
            string prompt);

        Task<string> AskAssessmentSectionAsync(
            string orgName,
            string sectionTitle,
            string sectionData,
            string? userName = null);

        /// <summary>
        /// sectionsPayload is a single string, so the caller serializes all sections before the
        /// call.
        /// </summary>
        Task<string> AskAssessmentNarrativesAsync(
            string orgName,
            string instanceName,
            string sectionsPayload,
            string? userName = null);

        /// <summary>
        /// orgName is nullable here, unlike every other method in this interface.
        /// </summary>
        Task<string> TestAsync(
            string? orgName,
            string? userName = null);

        /// <summary>
        /// Sends a predefined dashboard prompt to QP with the provided variables.
        /// </summary>
        Task<string> AskDashboardAsync(
            string orgName,
            string dashboardKey,
            IDictionary<string, string> variables,
            string? userName = null);
    }
}
