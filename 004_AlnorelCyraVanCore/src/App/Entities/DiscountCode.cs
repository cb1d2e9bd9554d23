namespace Alnorel.CyraVan.Core.App.Entities;

/// <summary>
/// A one-time discount code (dbo.DiscountCodes); UsedBy stays null until it is redeemed.
/// </summary>
public class DiscountCode : Entity<Guid>
{
    public string Code { get; set; } = null!;
    public decimal PercDiscount { get; set; }
    public DateTime ValidTo { get; set; }
    public DateTime DateCreated { get; set; }
    public string? StripeCode { get; set; }
    public string? UsedBy { get; set; }
    public DateTime? UsedDate { get; set; }
}
