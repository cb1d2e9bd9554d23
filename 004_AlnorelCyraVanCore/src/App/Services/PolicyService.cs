/*
 * Delegates policy listing, the lookup of predicates with their policies for a given id, and
 * enabling or disabling a policy to the policy repository. The repository's tasks are returned
 * unchanged, so callers await the repository work directly.
 */
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Models;
using Alnorel.CyraVan.Core.Compliance;

namespace Alnorel.CyraVan.Core.App.Services
{
    public class PolicyService : IPolicyService
    {
        private readonly IPolicyRepository _policyRepository;

        public PolicyService(IPolicyRepository policyRepository)
        {
            _policyRepository = policyRepository;
        }

        public Task<List<Policy>> GetPolicies()
        {
            return _policyRepository.GetPoliciesAsync();
        }

        public Task<IEnumerable<PredicateIssueModel>> GetPredicatesWithPoliciesAsync(Guid Id)
        {
            return _policyRepository.GetPredicatesWithPoliciesAsync(Id);
        }

        /// <summary>
        /// The flag is forwarded as given; nothing here checks that a policy with this id exists.
        /// </summary>
        public Task PolicyChange(Guid Id, bool enabled)
        {
            return _policyRepository.PolicyChange(Id, enabled);
        }
    }
}
