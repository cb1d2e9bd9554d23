/*
 * Declares the agent API key contract: creating a key per organization and agent, checking a raw
 * key, listing keys, revoking keys, and selecting keys by age for rotation or deletion.
 * ValidateKeyAsync returns the key or null, while CheckKeyAsync returns a result object.
 */
using Alnorel.CyraVan.Core.App.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Services
{
    /// <summary>
    /// Valid is the first member, so it is the enum's default value of zero.
    /// </summary>
    public enum ApiKeyValidationStatus
    {
        Valid,
        Empty,
        NotFound,
        Revoked,
        Expired
    }

    public interface IAgentApiKeyService
    {
        Task<string> CreateKeyAsync(string orgName, string agentName, string? label = null, DateTime? expiresAt = null);

        Task<AgentApiKey?> ValidateKeyAsync(string rawKey);

        Task<ApiKeyValidationResult> CheckKeyAsync(string rawKey);

        Task<IEnumerable<AgentApiKey>> GetKeysByOrgAsync(string orgName);

        Task<IEnumerable<AgentApiKey>> GetKeysByOrgAndAgentAsync(string orgName, string agentName);

        Task RevokeKeyAsync(Guid keyId);

        Task RevokeAllKeysForAgentAsync(string orgName, string agentName);

        Task<IEnumerable<AgentApiKey>> GetKeysEligibleForRotationAsync(TimeSpan threshold);

        /// <summary>
        /// Returns an int count; retention is a TimeSpan measured back from the time of the call.
        /// </summary>
        Task<int> DeleteRevokedKeysOlderThanAsync(TimeSpan retention);
    }
}
