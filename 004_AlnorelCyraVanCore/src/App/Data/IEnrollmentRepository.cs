using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

/// <summary>
/// Enrollment sessions are keyed by a Guid enrollment code.
/// </summary>
public interface IEnrollmentRepository
{
    Task<EnrollmentSession> GetAsync(Guid enrollmentCode);
    Task InsertAsync(EnrollmentSession session);
    /// <summary>Approves the session for the given organization and agent and stores the pending keys (JSON).</summary>
    Task ApproveAsync(Guid enrollmentCode, string orgName, string agentName, string pendingKeysJson);
    /// <summary>
    /// Marks an approved session as used.
    /// </summary>
    Task ConsumeAsync(Guid enrollmentCode);
    /// <summary>
    /// Expires stale sessions; takes no cutoff, so the age rule lives in the implementation.
    /// </summary>
    Task ExpireOldAsync();
}
