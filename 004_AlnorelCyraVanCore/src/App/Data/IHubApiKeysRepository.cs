/*
 * Stores hub API keys per organization, with lookup by hash that may return null, a list of active
 * keys per organization, insert, touch, and revocation by key id or by organization and client id.
 */
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

public interface IHubApiKeysRepository
{
    Task<HubApiKey?> GetByHashAsync(string keyHash);
    Task<IEnumerable<HubApiKey>> GetActiveByOrgAsync(string orgName);
    Task InsertAsync(HubApiKey key);
    Task TouchAsync(HubApiKey key);
    Task RevokeAsync(Guid keyId);
    Task RevokeByClientAsync(string orgName, string clientId);
}
