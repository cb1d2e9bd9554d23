namespace Alnorel.CyraVan.Core.App.Entities;

/// <summary>
/// A hub client's API key (dbo.HubApiKeys). Only the SHA-256 hash of the raw key is kept.
/// </summary>
public class HubApiKey
{
    public Guid Id { get; set; }
    public string KeyHash { get; set; } = null!;
    public string KeyPrefix { get; set; } = null!;
    public string OrgName { get; set; } = null!;
    public string ClientId { get; set; } = null!;
    public string HubName { get; set; } = null!;
    public string ApprovedBy { get; set; } = null!;
    public Guid? PreviousKeyId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? RevokedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }

    /// <summary>
    /// Not revoked and not yet expired (UTC).
    /// </summary>
    public bool IsActive => RevokedAt == null && ExpiresAt > DateTime.UtcNow;
}
