/*
 * Issues, checks and manages agent API keys while storing only a SHA-256 hash of each key.
 * CreateKeyAsync builds a random key, saves its hash and a short prefix through the repository,
 * and hands the raw value back to the caller. CheckKeyAsync later rehashes a presented key and
 * looks it up by that hash, so both paths must use the same ComputeHash. Listing, revocation,
 * rotation lookup and purging pass straight to the repository.
 */
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Entities;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Services
{
    public class AgentApiKeyService : IAgentApiKeyService
    {
        private readonly IAgentApiKeysRepository _repo;

        public AgentApiKeyService(IAgentApiKeysRepository repo)
        {
            _repo = repo;
        }

        public async Task<string> CreateKeyAsync(string orgName, string agentName, string label = null, DateTime? expiresAt = null)
        {
            // Format: qmk_ + 24 bytes base64url (32 chars) = 36 chars total
            var bytes = RandomNumberGenerator.GetBytes(24);
            // 24 bytes encode to exactly 32 base64 characters with no padding, so the key is 36
            // characters long; swapping '+' and '/' for '-' and '_' makes it URL-safe.
            var rawKey = "qmk_" + Convert.ToBase64String(bytes)
                .Replace('+', '-').Replace('/', '_').TrimEnd('=');

            var hash = ComputeHash(rawKey);

            // Only the hash and the first eight characters are stored, for example "qmk_" plus
            // four random characters, so a key can be recognized in listings but not rebuilt.
            var key = new AgentApiKey
            {
                Id = Guid.NewGuid(),
                KeyHash = hash,
                KeyPrefix = rawKey[..Math.Min(8, rawKey.Length)],
                OrgName = orgName,
                AgentName = agentName,
                Label = label,
                CreatedAt = DateTime.UtcNow,
                ExpiresAt = expiresAt,
                RevokedAt = null,
                LastUsedAt = null
            };

            await _repo.InsertAsync(key);
            
            // Return the raw key ONCE — it cannot be recovered afterwards
            return rawKey;
        }

        public async Task<AgentApiKey> ValidateKeyAsync(string rawKey)
        {
            var result = await CheckKeyAsync(rawKey);
            // Turns every status other than Valid into null; callers that need the reason use
            // CheckKeyAsync.
            return result.IsValid ? result.Key : null;
        }

        public async Task<ApiKeyValidationResult> CheckKeyAsync(string rawKey)
        {
            // Null, empty and whitespace-only input is reported as Empty without calling the
            // repository.
            if (string.IsNullOrWhiteSpace(rawKey))
                return new ApiKeyValidationResult(ApiKeyValidationStatus.Empty, null);

            var hash = ComputeHash(rawKey);
            var key = await _repo.GetByHashAsync(hash);

            if (key == null)
                return new ApiKeyValidationResult(ApiKeyValidationStatus.NotFound, null);

            // Revocation is checked before activity, so a key that is both revoked and expired
            // reports Revoked.
            if (key.RevokedAt.HasValue)
                return new ApiKeyValidationResult(ApiKeyValidationStatus.Revoked, key);

            if (!key.IsActive)  // covers expiry
                return new ApiKeyValidationResult(ApiKeyValidationStatus.Expired, key);

            // The returned task is discarded, so a Valid result comes back without waiting for the
            // last-used update.
            _ = _repo.TouchAsync(key.Id);
            return new ApiKeyValidationResult(ApiKeyValidationStatus.Valid, key);
        }

        public Task<IEnumerable<AgentApiKey>> GetKeysByOrgAsync(string orgName)
            => _repo.GetByOrgAsync(orgName);

        public Task<IEnumerable<AgentApiKey>> GetKeysByOrgAndAgentAsync(string orgName, string agentName)
            => _repo.GetByOrgAndAgentAsync(orgName, agentName);

        public Task RevokeKeyAsync(Guid keyId)
            => _repo.RevokeAsync(keyId);

        public Task RevokeAllKeysForAgentAsync(string orgName, string agentName)
            => _repo.RevokeByAgentAsync(orgName, agentName);

        public Task<IEnumerable<AgentApiKey>> GetKeysEligibleForRotationAsync(TimeSpan threshold)
            => _repo.GetEligibleForRotationAsync(threshold);

        public Task<int> DeleteRevokedKeysOlderThanAsync(TimeSpan retention)
        {
            // Calculate the cut-off: anything revoked before this timestamp is purged
            var cutoff = DateTime.UtcNow - retention;
            // With a retention of 30 days, keys revoked more than 30 days before the current UTC
            // time are deleted; the count comes from the repository.
            return _repo.DeleteRevokedOlderThanAsync(cutoff);
        }

        // -----------------------------------------------------------
        // Keys are stored as a SHA-256 hash
        // -----------------------------------------------------------
        internal static string ComputeHash(string rawKey)
        {
            // Produces 64 lowercase hex characters. Stored hashes are matched against this exact
            // form, so changing the encoding or casing would make every existing key unfindable.
            return Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(rawKey)))
                .ToLowerInvariant();
        }
    }
}
