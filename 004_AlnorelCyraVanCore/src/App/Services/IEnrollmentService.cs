/*
 * Declares an enrollment flow keyed by a Guid code. Initiation returns the code, approval binds it
 * to an organization and returns key strings, and polling returns a nullable key list. A hub
 * variant records the Windows user and the approver, and old sessions are expired by a separate
 * call.
 */
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Services;

public interface IEnrollmentService
{
    Task<Guid> InitiateEnrollmentAsync(string clientId, string machineName, string? machineFingerprint = null);
    Task<EnrollmentSession?> GetSessionAsync(Guid enrollmentCode);
    Task<IEnumerable<string>> ApproveEnrollmentAsync(Guid enrollmentCode, string orgName, string agentName, int organizationId = 0);
    Task<IEnumerable<string>?> PollForKeysAsync(Guid enrollmentCode);
    Task<Guid> InitiateHubEnrollmentAsync(string clientId, string machineName, string windowsUser);
    Task<IEnumerable<string>> ApproveHubEnrollmentAsync(Guid enrollmentCode, string orgName, string approvedBy);
    Task ExpireOldSessionsAsync();
}
