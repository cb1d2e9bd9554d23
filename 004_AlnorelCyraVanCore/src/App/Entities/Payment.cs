/*
 * A payment attempt record, optionally linked to an int invoice id, with payment type, user and
 * total.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

public class Payment : Entity<Guid>
{
    public Guid PaymentId { get; set; }
    public int? InvoiceId { get; set; }
    public DateTime? PaymentDate { get; set; }
    public int PaymentType { get; set; }
    /// <summary>
    /// Nullable, so null, true and false are three distinct states.
    /// </summary>
    public bool? Outcome { get; set; }
    public string? Message { get; set; }
    public string? UserId { get; set; }
    public string? UserName { get; set; }
    public decimal AmountTotal { get; set; }
}
