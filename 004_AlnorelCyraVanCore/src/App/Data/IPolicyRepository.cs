/*
 * Lists compliance policies, toggles one by id, and reads the predicates with issues for a policy
 * id.
 */
using Alnorel.CyraVan.Core.App.Models;
using Alnorel.CyraVan.Core.Compliance;

namespace Alnorel.CyraVan.Core.App.Data;

public interface IPolicyRepository
{
    Task<List<Policy>> GetPoliciesAsync();
    Task PolicyChange(Guid Id, bool enabled);
    Task<IEnumerable<PredicateIssueModel>> GetPredicatesWithPoliciesAsync(Guid Id);
}
