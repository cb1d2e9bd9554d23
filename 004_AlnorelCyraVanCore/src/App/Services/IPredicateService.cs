#region

using Dapper;
using Microsoft.Data.SqlClient;
using Alnorel.CyraVan.Core.Compliance;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Models;

using System.Text.Json;

#endregion

namespace Alnorel.CyraVan.Core.App.Services
{
    /// <summary>
    /// Reads, previews and edits predicates.
    /// </summary>
    public interface IPredicateService
    {
        Task<BasicPredicate?> GetPredicate(Guid Id);
        /// <summary>
        /// Looks a predicate up by its predicate id instead of its row id.
        /// </summary>
        Task<BasicPredicate?> GetPredicateByPredicateId(Guid? predicateId);

        /// <summary>
        /// Runs this predicate's check SQL against up to <paramref name="maxResults"/>
        /// registered instances of the given org, returning the instances where the predicate
        /// would evaluate to violating (i.e. an issue would open).
        /// </summary>
        Task<IReadOnlyList<EvaluationResult>> PreviewPredicateAsync(
            Guid policyId,
            int organizationId,
            BasicPredicate predicateInfo,
            int maxResults = 25,
            string? filterText = null,
            CancellationToken cancellationToken = default);
        /// <summary>
        /// Saves changes to an existing predicate.
        /// </summary>
        Task UpdatePredicate(BasicPredicate predicateInfo);

        Task DeletePredicate(Guid Id);
        /// <summary>
        /// Enables or disables a predicate; PredicateNotify only switches whether it notifies.
        /// </summary>
        Task PredicateChange(Guid Id, Boolean enabled);
        Task PredicateNotify(Guid Id, Boolean notify);
    }
}
