/*
 * Stores agent API keys per organization and agent, with lookup by hash or id, revocation of one
 * key or of every key of an agent, usage touches, selection for rotation by a time threshold, and
 * purging of revoked keys before a UTC cutoff.
 */
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

public interface IAgentApiKeysRepository
{
    Task<AgentApiKey> GetByHashAsync(string keyHash);
    Task<IEnumerable<AgentApiKey>> GetByOrgAsync(string orgName);
    Task<IEnumerable<AgentApiKey>> GetByOrgAndAgentAsync(string orgName, string agentName);
    Task<AgentApiKey> GetAsync(Guid keyId);
    Task InsertAsync(AgentApiKey key);
    Task RevokeAsync(Guid keyId);
    Task RevokeByAgentAsync(string orgName, string agentName);
    Task TouchAsync(Guid keyId);
    Task<IEnumerable<AgentApiKey>> GetEligibleForRotationAsync(TimeSpan threshold);
    Task<int> DeleteRevokedOlderThanAsync(DateTime cutoffUtc);
}
