/*
 * One invoice line, tied to its header by InvoiceId, with prices, discount, tax and a derived
 * total.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

public class InvoiceLine
{
    public int InvoiceLineId { get; set; }
    public int InvoiceId { get; set; }
    public int ItemNumber { get; set; }
    public string ProductCode { get; set; }
    public string ProductDescription { get; set; }
    public Guid? LicenseId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }
    public decimal TaxableAmount { get; set; }
    public decimal Tax { get; set; }
    /// <summary>
    /// Computed from price, quantity, discount and tax, not from TaxableAmount: UnitPrice 10,
    /// Quantity 3, Discount 5, Tax 2 give 27.
    /// </summary>
    public decimal TotalAmount { get => (UnitPrice * Quantity) - Discount + Tax; }
}
