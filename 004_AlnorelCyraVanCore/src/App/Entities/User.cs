/*
 * An int-keyed user with an AspnetUserId string, an organization id, an optional current
 * organization and an owner flag.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

public class User
{
    public int Id { get; set; }
    public string? Email { get; set; }
    public string AspnetUserId { get; set; }
    public int? CurrentOrganization { get; set; }
    public string? CurrentOrganizationName { get; set; }
    public int OrganizationId { get; set; }
    public bool IsOwner { get; set; }
}
