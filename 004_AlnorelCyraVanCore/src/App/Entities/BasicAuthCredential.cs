namespace Alnorel.CyraVan.Core.App.Entities;

/// <summary>
/// A basic-auth login (dbo.BasicAuthCredentials); HashFormat names how PasswordHash was made.
/// </summary>
public class BasicAuthCredential
{
    public string Username { get; set; } = null!;
    public string PasswordHash { get; set; } = null!;
    public string HashFormat { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public DateTime? DisabledAt { get; set; }

    public bool IsActive => DisabledAt == null;
}
