/*
 * Payments and invoices scoped by integer organization id: listing, insertion, marking a payment
 * as succeeded or failed, and invoice retrieval. InsertInvoiceAsync returns an int, the type
 * GetInvoiceAsync takes as its invoice id.
 */
using Alnorel.CyraVan.Core.App.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Data
{
    public interface IPaymentsRepository
    {
        Task<IEnumerable<Payment>> GetAllAsync(int organizationId);
        Task InsertAsync(int organizationId, Payment payment);
        Task DeleteAsync_TEST(Guid paymentId);
        Task SetPaymentSuccessAsync(int organizationId, System.Guid paymentId);
        Task SetPaymentFailAsync(int organizationId, System.Guid paymentId);
        Task<Invoice> GetInvoiceAsync(int organizationId, int invoiceId);
        Task<int> InsertInvoiceAsync(int organizationId, Invoice invoice);
        Task DeleteInvoiceAsync_TEST(int invoiceId);
    }
}
