/*
 * Declares one call that produces an assessment string for an organization name.
 */
namespace Alnorel.CyraVan.Core.App.Services
{
    public interface IAssessmentGeneratorService
    {
        Task<string> GenerateAssessment(string organizationName, CancellationToken cancellationToken = default);
    }
}
