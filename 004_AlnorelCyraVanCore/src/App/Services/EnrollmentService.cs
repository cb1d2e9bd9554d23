/*
 * Runs a two-step device enrollment. A machine opens a pending session that expires after an hour,
 * and an approver then issues API keys for it. Agent sessions go through ApproveEnrollmentAsync,
 * which creates or resets a ServerAgent in the organization's own database. Hub sessions go
 * through ApproveHubEnrollmentAsync and get a single hub key. Both approval paths store the raw
 * keys as JSON on the session, and PollForKeysAsync hands them to the polling client once, then
 * marks the session consumed.
 */
using System.Text.Json;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Compliance;
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Services
{
    public class EnrollmentService : IEnrollmentService
    {
        /// <summary>
        /// Number of keys issued per agent approval: index 0 is described as "Primary key" and
        /// index 1 as "Backup key 1".
        /// </summary>
        private const int KeysPerAgent = 2;

        private readonly IEnrollmentRepository _enrollmentRepo;
        private readonly IAgentApiKeyService _keyService;
        private readonly IServersService _serversService;
        private readonly IHubApiKeyService _hubKeyService;
        private readonly SqlConnectionInfo _defaultConnectionInfo;

        public EnrollmentService(
            IEnrollmentRepository enrollmentRepo,
            IAgentApiKeyService keyService,
            IServersService serversService,
            IHubApiKeyService hubKeyService,
            SqlConnectionInfo defaultConnectionInfo)
        {
            _enrollmentRepo = enrollmentRepo;
            _keyService = keyService;
            _serversService = serversService;
            _hubKeyService = hubKeyService;
            _defaultConnectionInfo = defaultConnectionInfo;
        }

        /// <summary>
        /// Creates an agent session, which has no ClientType and so is not a hub session. The
        /// returned Id is the enrollment code that the approve and poll methods take.
        /// </summary>
        public async Task<Guid> InitiateEnrollmentAsync(string clientId, string machineName, string? machineFingerprint = null)
        {
            var session = new EnrollmentSession
            {
                Id = Guid.NewGuid(),
                ClientId = clientId,
                MachineName = machineName,
                MachineFingerprint = machineFingerprint,
                Status = "pending",
                CreatedAt = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddHours(1)
            };

            await _enrollmentRepo.InsertAsync(session);
            return session.Id;
        }

        public async Task<EnrollmentSession?> GetSessionAsync(Guid enrollmentCode)
        {
            return await _enrollmentRepo.GetAsync(enrollmentCode);
        }

        /// <summary>
        /// Returns null without issuing keys when the session is missing, no longer pending or a
        /// hub session, or when no organization has that name.
        /// </summary>
        public async Task<IEnumerable<string>?> ApproveEnrollmentAsync(Guid enrollmentCode, string orgName, string agentName, int organizationId = 0)
        {
            var session = await _enrollmentRepo.GetAsync(enrollmentCode);
            if (session == null || !session.IsPending || session.IsHub)
            {
                return null;
            }

            // Look up org to get its connection info
            var org = Organization.LoadByName(_defaultConnectionInfo.ConnectionString, orgName);
            // The organization lookup runs against the default connection, but the agent row and
            // keys belong to the organization's own database through its SqlConnectionInfo.
            if (org == null)
            {
                return null;
            }

            var orgConnectionInfo = org.SqlConnectionInfo;

            // Create or re-use the ServerAgent in the org database
            var agentsRepository = new ServerAgentsRepository(orgConnectionInfo);
            var existingAgent = await agentsRepository.GetAsync(agentName);
            if (existingAgent == null)
            {
                var newAgent = new ServerAgent { Name = agentName };
                await agentsRepository.InsertAsync(newAgent);
            }
            else
            {
                // Reset agent configuration for re-enrollment
                existingAgent.HostName = null;
                existingAgent.Configuration = null;
                // On re-enrollment, the stored host name and configuration are cleared first, and
                // every old key is revoked before the new ones are created, so only the keys from
                // this approval remain usable.
                await agentsRepository.UpdateAsync(existingAgent);

                // Revoke all old keys of the agent
                await _keyService.RevokeAllKeysForAgentAsync(orgName, agentName);
            }

            // Generate fresh API keys
            var keys = new List<string>();
            for (int i = 0; i < KeysPerAgent; i++)
            {
                var keyDescription = i == 0 ? "Primary key" : $"Backup key {i}";
                var plainKey = await _keyService.CreateKeyAsync(orgName, agentName, keyDescription);
                keys.Add(plainKey);
            }

            // Storing the plain keys on the session is what lets PollForKeysAsync deliver them
            // later to the machine, which never sees this return value.
            var keysJson = JsonSerializer.Serialize(keys);
            await _enrollmentRepo.ApproveAsync(enrollmentCode, orgName, agentName, keysJson);

            return keys;
        }

        /// <summary>
        /// Returns the keys only once: null while the session is missing, consumed, expired, not
        /// yet approved or has no stored keys, and consumed after the first successful read.
        /// </summary>
        public async Task<IEnumerable<string>?> PollForKeysAsync(Guid enrollmentCode)
        {
            var session = await _enrollmentRepo.GetAsync(enrollmentCode);
            if (session == null || session.IsConsumed || session.IsExpired)
            {
                return null;
            }

            if (!session.IsApproved)
            {
                return null;
            }

            if (string.IsNullOrEmpty(session.PendingKeysJson))
            {
                return null;
            }

            List<string>? keys;
            // Unreadable JSON returns null before ConsumeAsync, so the session stays unconsumed.
            try
            {
                keys = JsonSerializer.Deserialize<List<string>>(session.PendingKeysJson);
            }
            catch
            {
                return null;
            }

            await _enrollmentRepo.ConsumeAsync(enrollmentCode);

            // Stored JSON "null" deserializes to a null list, which comes back as an empty
            // sequence after the session has already been consumed.
            return keys ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// Same one-hour lifetime as agent sessions, with ClientType "hub" and the Windows user
        /// recorded so the approval can name the hub.
        /// </summary>
        public async Task<Guid> InitiateHubEnrollmentAsync(string clientId, string machineName, string windowsUser)
        {
            var session = new EnrollmentSession
            {
                Id = Guid.NewGuid(),
                ClientId = clientId,
                MachineName = machineName,
                WindowsUser = windowsUser,
                ClientType = "hub",
                Status = "pending",
                CreatedAt = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddHours(1)
            };

            await _enrollmentRepo.InsertAsync(session);
            return session.Id;
        }

        /// <summary>
        /// Accepts only pending hub sessions. Any earlier keys held by this client id are revoked
        /// before the single new key is created.
        /// </summary>
        public async Task<IEnumerable<string>?> ApproveHubEnrollmentAsync(Guid enrollmentCode, string orgName, string approvedBy)
        {
            var session = await _enrollmentRepo.GetAsync(enrollmentCode);
            if (session == null || !session.IsPending || !session.IsHub)
            {
                return null;
            }

            // The hub is named user@machine, for example "svc@HOST01", and that name is also saved
            // as the session's agent name.
            var hubName = session.WindowsUser + "@" + session.MachineName;

            // Revoke any existing keys for this client
            await _hubKeyService.RevokeHubAsync(orgName, session.ClientId);

            // Create a single hub API key
            var key = await _hubKeyService.CreateKeyAsync(orgName, session.ClientId, hubName, approvedBy);

            var keys = new[] { key.rawKey };
            var keysJson = JsonSerializer.Serialize(keys);
            await _enrollmentRepo.ApproveAsync(enrollmentCode, orgName, hubName, keysJson);

            return keys;
        }

        public async Task ExpireOldSessionsAsync()
        {
            await _enrollmentRepo.ExpireOldAsync();
        }
    }
}
