/*
 * Plain holder of one organization's billing record, keyed by the integer OrganizationId. The
 * required strings start as null through null! and stay null until assigned.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

/// <summary>
/// An organization's invoicing data.
/// </summary>
public class BillingDetails
{
    public int OrganizationId { get; set; }
    public string CompanyName { get; set; } = null!;
    public string Address1 { get; set; } = null!;
    public string? Address2 { get; set; }
    public string City { get; set; } = null!;
    public string ZipCode { get; set; } = null!;
    public string? State { get; set; }
    public string? Province { get; set; }
    public string Country { get; set; } = null!;
    public string CertifiedEmail { get; set; } = null!;
    public string SDI { get; set; } = null!;
}
