/*
 * Checks and manages basic-auth username/password credentials kept through a repository.
 * Verification looks up the record and rejects missing or inactive entries. It then checks the
 * password against the stored hash, re-hashes when PasswordHash asks for it, and records the use.
 * The other members write, delete or read records straight through the repository.
 */
using Microsoft.Extensions.Logging;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Util.Security;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace Alnorel.CyraVan.Core.App.Services
{
    public class BasicAuthCredentialsService : IBasicAuthCredentialsService
    {
        private readonly IBasicAuthCredentialsRepository _repo;
        private readonly ILogger<BasicAuthCredentialsService> _logger;

        public BasicAuthCredentialsService(IBasicAuthCredentialsRepository repo, ILogger<BasicAuthCredentialsService> logger)
        {
            _repo = repo;
            _logger = logger;
        }

        public async Task<bool> VerifyAsync(string username, string password)
        {
            // A blank username or null password fails before any lookup. An empty password is not
            // rejected here and goes on to hash verification.
            if (string.IsNullOrWhiteSpace(username) || password == null) return false;

            var cred = await _repo.GetAsync(username);
            if (cred == null)
            {
                // Unknown users log at Debug and disabled ones at Warning. A wrong password
                // returns false without logging.
                _logger.LogDebug("Basic-auth credential '{User}' not found.", username);
                return false;
            }
            if (!cred.IsActive)
            {
                _logger.LogWarning("Basic-auth credential '{User}' is disabled.", username);
                return false;
            }
            if (!PasswordHash.Verify(password, cred.PasswordHash)) return false;

            // The upgrade runs only after a successful check, because re-hashing needs the
            // plaintext the caller just proved correct.
            if (PasswordHash.NeedsUpgrade(cred.PasswordHash)) await UpgradeHashAsync(username, password);

            // The touch task is discarded rather than awaited, so true returns without waiting for
            // it.
            _ = _repo.TouchAsync(username);
            return true;
        }

        public Task CreateOrUpdateAsync(string username, string password)
        {
            // Unlike VerifyAsync, this rejects whitespace-only passwords. Every hash stored here
            // carries the "pbkdf2" format label.
            if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("Username cannot be null or empty.", nameof(username));
            if (string.IsNullOrWhiteSpace(password)) throw new ArgumentException("Password cannot be null or empty.", nameof(password));

            var hash = PasswordHash.CreateHash(password);
            return _repo.UpsertAsync(username, hash, "pbkdf2");
        }

        public Task DeleteAsync(string username) => _repo.DeleteAsync(username);

        public async Task<bool> ExistsAsync(string username)
        {
            if (string.IsNullOrWhiteSpace(username)) return false;
            return (await _repo.GetAsync(username)) != null;
        }

        public Task<IEnumerable<BasicAuthCredential>> GetAllAsync() => _repo.GetAllAsync();

        /// <summary>Best-effort lazy upgrade to PBKDF2. Never throws: a failure keeps the
        /// legacy hash valid and retries on the next successful verify.</summary>
        private async Task UpgradeHashAsync(string username, string password)
        {
            try
            {
                var hash = PasswordHash.CreateHash(password);
                await _repo.UpsertAsync(username, hash, "pbkdf2");
                _logger.LogInformation("Re-hashed legacy credential '{User}' to {Format}.", username, "pbkdf2");
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so VerifyAsync still touches the record
                // and returns true.
                _logger.LogError(ex, "Could not re-hash legacy credential '{User}'.", username);
            }
        }
    }
}
