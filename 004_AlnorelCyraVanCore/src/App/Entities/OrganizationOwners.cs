namespace Alnorel.CyraVan.Core.App.Entities;

/// <summary>
/// One owner of an organization.
/// </summary>
public class OrganizationOwners
{
    public int OrganizationId { get; set; }
    public string OrganizationName { get; set; } = null!;
    public string UserId { get; set; } = null!;
    public string? Email { get; set; }
}
