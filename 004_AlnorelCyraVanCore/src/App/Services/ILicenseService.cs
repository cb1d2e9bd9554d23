/*
 * Declares license and billing operations, most of them scoped by organization id. They cover
 * listing licenses and their usage, enabling one, creating and renewing licenses, recording
 * payments and marking them succeeded or failed, and producing invoices as bytes. Members with the
 * _TEST suffix delete payments or invoices.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Models;
using System.Security.Cryptography;
using ClosedXML.Excel;

namespace Alnorel.CyraVan.Core.App.Services
{
    public interface ILicenseService
    {
        Task<IEnumerable<License>> GetLicensesAsync();
        Task<IEnumerable<LicenseUsageInfo>> GetLicenseUsageAsync();
        Task SetLicenseEnable(int organizationId, Guid Id, bool enable);
        Task<IEnumerable<Payment>> GetPaymentsAsync(int organizationId);
        Task AddPaymentAsync(Guid paymentId, int organizationId, string userId, string userName, int invoiceId, int licenseCount, decimal amountTotal, bool isRenewal);
        /// <summary>
        /// WARNING Used only by TEST scripts
        /// </summary>
        Task DeletePaymentAsync_TEST(Guid paymentId);
        Task SetPaymentSuccessAsync(int organizationId, Guid paymentId);
        Task SetPaymentFailAsync(int organizationId, Guid paymentId);
        /// <summary>
        /// Takes the Guid ids of the licenses to renew within the given organization.
        /// </summary>
        Task RenewLicensesAsync(int organizationId, IEnumerable<Guid> licenses);
        /// <summary>
        /// quantity sets how many licenses are requested, and the new Guid ids come back as a list.
        /// </summary>
        Task<List<Guid>> CreateLicensesAsync(int organizationId, int quantity);
        Task<List<License>> GetExpiringLicensesAsync(int organizationId);
        Task<IEnumerable<License>> GetLicensesFromOrgIdAsync(int organizationId);
        /// <summary>
        /// Both invoice generators take the same organization and invoice ids and return bytes;
        /// GenerateInvoicePDFAsync is the PDF form.
        /// </summary>
        Task<byte[]> GenerateInvoiceAsync(int organizationId, int invoiceId);
        Task<byte[]> GenerateInvoicePDFAsync(int organizationId, int invoiceId);
        Task<bool> CreateOrganizationLicenseAsync(int organizationId);
        Task<bool> IsOrganizationLicensePresentAsync();
        /// <summary>
        /// Returns an int, the same type as the invoiceId taken by the invoice generators and by
        /// DeleteInvoiceAsync_TEST.
        /// </summary>
        Task<int> CreateInvoice(int organizationId, Invoice invoice);
        Task DeleteInvoiceAsync_TEST(int invoiceId);
    }
}
