/*
 * Issues, validates and rotates API keys for hubs, storing only a hash of each key and finding
 * keys by hashing the raw value a caller presents. A key lasts for Lifetime after creation and can
 * still be rotated during Grace after that; each rotated key records the Id of the key it came
 * from.
 */
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Entities;
using System.Security.Cryptography;

namespace Alnorel.CyraVan.Core.App.Services;

public class HubApiKeyService : IHubApiKeyService
{
    public const string Prefix = "qmh_";
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);
    public static readonly TimeSpan Grace = TimeSpan.FromDays(7);

    private readonly IHubApiKeysRepository _repo;

    public HubApiKeyService(IHubApiKeysRepository repo) => _repo = repo;

    public async Task<(string rawKey, HubApiKey apiKey)> CreateKeyAsync(
        string orgName, string clientId, string hubName, string approvedBy,
        Guid? previousKeyId = null)
    {
        // 24 random bytes give 32 Base64 characters with no padding, so every key is 36 characters
        // long; '+' and '/' become '-' and '_'.
        string rawKey = Prefix + Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
                                   .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        // The entity holds the hash and the first eight characters ("qmh_" plus four random ones),
        // while the raw key goes back only to the caller.
        var key = new HubApiKey
        {
            Id = Guid.NewGuid(),
            KeyHash = AgentApiKeyService.ComputeHash(rawKey),
            KeyPrefix = rawKey.Substring(0, 8),
            OrgName = orgName,
            ClientId = clientId,
            HubName = hubName,
            ApprovedBy = approvedBy,
            PreviousKeyId = previousKeyId,
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow + Lifetime
        };
        await _repo.InsertAsync(key);
        return (rawKey, key);
    }

    public async Task<HubApiKey?> ValidateKeyAsync(string rawKey)
    {
        var key = await FindAsync(rawKey);
        // Unknown keys and keys whose IsActive is false yield null. LastUsedAt is rewritten only
        // when it is older than five minutes, and that write is not awaited, so a failed touch
        // never fails validation.
        if (key is null || !key.IsActive)
            return null;

        // Throttle LastUsedAt writes — don't update on every request
        if (key.LastUsedAt is null || key.LastUsedAt < DateTime.UtcNow.AddMinutes(-5))
            _ = TouchAsync(key);

        return key;
    }

    public async Task<(string rawKey, HubApiKey apiKey)?> RotateKeyAsync(string rawKey)
    {
        var current = await FindAsync(rawKey);
        // A revoked key never rotates, but an expired one can until Grace ends: created on day 0,
        // it expires on day 7 and can be rotated until day 14. The old key is not changed here.
        if (current is null || current.RevokedAt.HasValue || current.ExpiresAt + Grace < DateTime.UtcNow)
            return null;
        return await CreateKeyAsync(current.OrgName, current.ClientId, current.HubName, current.ApprovedBy, current.Id);
    }

    public Task<IEnumerable<HubApiKey>> GetActiveKeysAsync(string orgName)
        => _repo.GetActiveByOrgAsync(orgName);

    public Task RevokeHubAsync(string orgName, string clientId)
        => _repo.RevokeByClientAsync(orgName, clientId);

    private Task<HubApiKey?> FindAsync(string rawKey)
    {
        // Blank input, or input without the case-sensitive prefix, returns null without a
        // repository call.
        if (string.IsNullOrWhiteSpace(rawKey) || !rawKey.StartsWith(Prefix, StringComparison.Ordinal))
            return Task.FromResult<HubApiKey?>(null);
        return _repo.GetByHashAsync(AgentApiKeyService.ComputeHash(rawKey));
    }

    private async Task TouchAsync(HubApiKey key)
    {
        try { await _repo.TouchAsync(key); }
        catch { /* best-effort */ }
    }
}
