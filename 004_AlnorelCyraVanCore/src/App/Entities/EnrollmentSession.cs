namespace Alnorel.CyraVan.Core.App.Entities;

/// <summary>
/// An agent's or hub's enrollment request (dbo.EnrollmentSessions). Id is the enrollment code;
/// Status is 'pending', 'approved', 'consumed' or 'expired'.
/// </summary>
public class EnrollmentSession
{
    public Guid Id { get; set; }
    public string ClientId { get; set; } = null!;
    public string MachineName { get; set; } = null!;
    public string? MachineFingerprint { get; set; }
    public string Status { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public DateTime? ConsumedAt { get; set; }
    public string? OrgName { get; set; }
    public string? AgentName { get; set; }
    public string? PendingKeysJson { get; set; }
    public string? ClientType { get; set; }
    public string? WindowsUser { get; set; }

    /// <summary>
    /// A pending session counts as expired once ExpiresAt has passed, even before the
    /// repository's ExpireOldAsync marks it; approved sessions stay collectable.
    /// </summary>
    public bool IsExpired => Status == "expired" || (Status == "pending" && ExpiresAt <= DateTime.UtcNow);
    public bool IsPending => Status == "pending" && !IsExpired;
    public bool IsApproved => Status == "approved";
    public bool IsConsumed => Status == "consumed";
    public bool IsHub => ClientType == "hub";
}
