/*
 * Holds an invoice header and its lines; the grand total is not stored but recomputed on every
 * read.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

public class Invoice
{
    public int Id { get; set; }
    public DateTime InvoiceDate { get; set; }
    public string InvoiceNumber { get; set; }
    public int CreatedBy { get; set; }
    public decimal TaxableAmount { get; set; }
    public decimal Tax { get; set; }
    /// <summary>
    /// Sums the two amounts on each read, e.g. TaxableAmount 100 and Tax 22 give 122.
    /// </summary>
    public decimal AmountTotal { get => TaxableAmount + Tax; }

    public List<InvoiceLine> InvoiceLines { get; set; }
}
