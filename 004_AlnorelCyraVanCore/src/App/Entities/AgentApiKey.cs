namespace Alnorel.CyraVan.Core.App.Entities;

/// <summary>
/// An agent's API key (dbo.AgentApiKeys). Only the SHA-256 hash of the raw key is kept.
/// </summary>
public class AgentApiKey
{
    public Guid Id { get; set; }
    public string KeyHash { get; set; } = null!;
    public string KeyPrefix { get; set; } = null!;
    public string OrgName { get; set; } = null!;
    public string AgentName { get; set; } = null!;
    public string? Label { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime? RevokedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }

    /// <summary>
    /// Not revoked, and either without expiry or expiring in the future (UTC).
    /// </summary>
    public bool IsActive => RevokedAt == null && (ExpiresAt == null || ExpiresAt > DateTime.UtcNow);
}
