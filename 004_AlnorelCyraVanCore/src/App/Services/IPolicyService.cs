/*
 * Declares policy access: list all policies, set a policy's enabled flag by Guid, and list
 * predicate issue models for a Guid.
 */
#region

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Alnorel.CyraVan.Core.Compliance;
using Alnorel.CyraVan.Core.App.Models;
using Dapper;
using System.Text.Json;

#endregion

namespace Alnorel.CyraVan.Core.App.Services
{
    public interface IPolicyService
    {
        Task<List<Policy>> GetPolicies();

        Task PolicyChange(Guid Id, Boolean enabled);
        
        Task<IEnumerable<PredicateIssueModel>> GetPredicatesWithPoliciesAsync(Guid Id);
    }
}
