/*
 * Manages licenses, payments and invoices for organizations, mostly by delegating to the license,
 * payments and organization repositories. AddPaymentAsync builds a payment record stamped with the
 * current UTC time and a short summary message, then stores it. GenerateInvoiceAsync fills an HTML
 * template file with invoice and billing data and returns the page as UTF-8 bytes.
 * GenerateInvoicePDFAsync renders that same HTML in a headless browser through PuppeteerSharp and
 * prints it to an A4 PDF. Both generators read invoices through the payments repository, the same
 * one CreateInvoice writes to.
 */
using Microsoft.Extensions.Configuration;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Entities;
using System.Net;
using System.Text;
using PuppeteerSharp;
using PuppeteerSharp.Media;

namespace Alnorel.CyraVan.Core.App.Services
{
    /// <summary>
    /// License Service
    /// </summary> 
    public class LicenseService : ILicenseService
    {
        private readonly ILicenseRepository _licenseRepository;
        private readonly IPaymentsRepository _paymentsRepository;
        private readonly IOrganizationsRepository _organizazionsRepository;

        /// <summary>
        /// License Service
        /// </summary>
        public LicenseService(ILicenseRepository licenseRepository, IPaymentsRepository paymentsRepository, IOrganizationsRepository organizazionsRepository)
        {
            _licenseRepository = licenseRepository;
            _paymentsRepository = paymentsRepository;
            _organizazionsRepository = organizazionsRepository;
        }

        /// <inheritdoc/>
        public async Task<IEnumerable<License>> GetLicensesAsync()
        {
            return await _licenseRepository.GetAllAsync();
        }

        /// <inheritdoc/>
        public async Task<IEnumerable<LicenseUsageInfo>> GetLicenseUsageAsync()
        {
            return await _licenseRepository.GetLicenseUsageAsync();
        }

        /// <inheritdoc/>
        public Task RenewLicensesAsync(int organizationId, IEnumerable<Guid> licenses)
        {
            return _licenseRepository.RenewLicensesAsync(organizationId, licenses);
        }

        /// <inheritdoc/>
        public Task<List<Guid>> CreateLicensesAsync(int organizationId, int quantity)
        {
            return _licenseRepository.CreateLicensesAsync(organizationId, quantity);
        }

        /// <inheritdoc/>
        public Task<IEnumerable<Payment>> GetPaymentsAsync(int organizationId)
        {
            return _paymentsRepository.GetAllAsync(organizationId);
        }

        /// <inheritdoc/>
        public async Task AddPaymentAsync(Guid paymentId, int organizationId, string userId, string userName, int invoiceId, int licenseCount,
            decimal amountTotal, bool isRenewal)
        {
            // Example: licenseCount 5 with isRenewal true gives the message "5 renewed licenses.".
            // PaymentType is always 1, and PaymentDate is set here rather than taken from the
            // caller.
            string type = isRenewal ? "renewed" : "new";
            string message = $"{licenseCount} {type} licenses.";
            Payment payment = new()
            {
                PaymentId = paymentId,
                InvoiceId = invoiceId,
                PaymentDate = DateTime.UtcNow,
                PaymentType = 1,
                AmountTotal = amountTotal,
                UserId = userId,
                UserName = userName,
                Message = message
            };
            // The organization id is not set on the payment object; it is passed to the repository
            // alongside it.
            await _paymentsRepository.InsertAsync(organizationId, payment);
        }

        /// <inheritdoc/>
        public async Task DeletePaymentAsync_TEST(Guid paymentId)
        {
            await _paymentsRepository.DeleteAsync_TEST(paymentId);
        }

        /// <inheritdoc/>
        public Task SetPaymentFailAsync(int organizationId, Guid paymentId)
        {
            return _paymentsRepository.SetPaymentFailAsync(organizationId, paymentId);
        }

        /// <inheritdoc/>
        public Task SetPaymentSuccessAsync(int organizationId, Guid paymentId)
        {
            return _paymentsRepository.SetPaymentSuccessAsync(organizationId, paymentId);
        }

        /// <inheritdoc/>
        public Task<List<License>> GetExpiringLicensesAsync(int organizationId)
        {
            return _licenseRepository.GetExpiringLicensesAsync(organizationId);
        }

        /// <inheritdoc/>
        public Task<IEnumerable<License>> GetLicensesFromOrgIdAsync(int organizationId)
        {
            return _licenseRepository.GetLicensesFromOrgIdAsync(organizationId);
        }

        /// <inheritdoc/>
        public async Task<byte[]> GenerateInvoiceAsync(int organizationId, int invoiceId)
        {
            Invoice invoiceData = await _paymentsRepository.GetInvoiceAsync(organizationId, invoiceId);
            BillingDetails billingData = await _organizazionsRepository.GetBillingDetailsAsyncId(organizationId);

            // Currency amounts are formatted with the Italian culture whatever the server's
            // culture is, so 1234.5 becomes "1.234,50 €".
            var culture = System.Globalization.CultureInfo.GetCultureInfo("it-IT");

            // The relative path is resolved against the process's current directory on each call,
            // so that directory must contain wwwroot.
            string invoiceTemplate = await File.ReadAllTextAsync("wwwroot/assets/doc/InvoiceTemplate.html");

            // Each Replace swaps every occurrence of its placeholder. Text values are HTML-encoded
            // first, so characters such as < or & in the data show as text instead of becoming
            // markup.
            invoiceTemplate = invoiceTemplate.Replace("{{InvoiceNumber}}", WebUtility.HtmlEncode(invoiceData.InvoiceNumber));
            // The date uses the short date pattern of the thread's current culture, not the
            // Italian culture used for the amounts.
            invoiceTemplate = invoiceTemplate.Replace("{{InvoiceDate}}", WebUtility.HtmlEncode(invoiceData.InvoiceDate.ToString("d")));
            invoiceTemplate = invoiceTemplate.Replace("{{CreatedBy}}", WebUtility.HtmlEncode(invoiceData.CreatedBy.ToString()));
            invoiceTemplate = invoiceTemplate.Replace("{{TaxableAmount}}", invoiceData.TaxableAmount.ToString("C", culture));
            invoiceTemplate = invoiceTemplate.Replace("{{Tax}}", invoiceData.Tax.ToString("C", culture));
            invoiceTemplate = invoiceTemplate.Replace("{{TotalAmount}}", invoiceData.AmountTotal.ToString("C", culture));

            invoiceTemplate = invoiceTemplate.Replace("{{BillingCompanyName}}", WebUtility.HtmlEncode(billingData.CompanyName));
            invoiceTemplate = invoiceTemplate.Replace("{{BillingAddressLine1}}", WebUtility.HtmlEncode(billingData.Address1));
            // Address2, State and Province may be null. They fall back to empty strings, so their
            // placeholders disappear from the page.
            invoiceTemplate = invoiceTemplate.Replace("{{BillingAddressLine2}}", WebUtility.HtmlEncode(billingData.Address2 ?? string.Empty));
            invoiceTemplate = invoiceTemplate.Replace("{{BillingCity}}", WebUtility.HtmlEncode(billingData.City));
            invoiceTemplate = invoiceTemplate.Replace("{{BillingZIP}}", WebUtility.HtmlEncode(billingData.ZipCode));
            invoiceTemplate = invoiceTemplate.Replace("{{BillingState}}", WebUtility.HtmlEncode(billingData.State ?? string.Empty));
            invoiceTemplate = invoiceTemplate.Replace("{{BillingProvince}}", WebUtility.HtmlEncode(billingData.Province ?? string.Empty));
            invoiceTemplate = invoiceTemplate.Replace("{{BillingCountry}}", WebUtility.HtmlEncode(billingData.Country));
            invoiceTemplate = invoiceTemplate.Replace("{{BillingCertifiedEmail}}", WebUtility.HtmlEncode(billingData.CertifiedEmail));
            invoiceTemplate = invoiceTemplate.Replace("{{BillingSDI}}", WebUtility.HtmlEncode(billingData.SDI));

            StringBuilder sbLines = new();
            // Each invoice line becomes one table row of eight cells in a fixed order: item
            // number, product code, description, quantity, unit price, discount, tax and total. A
            // null product code or description gives an empty cell, because HtmlEncode returns
            // null for null and interpolation renders null as nothing.
            foreach (InvoiceLine line in invoiceData.InvoiceLines)
            {
                sbLines.AppendLine($"<tr><td>{WebUtility.HtmlEncode(line.ItemNumber.ToString())}</td><td>{WebUtility.HtmlEncode(line.ProductCode?.ToString())}</td><td>{WebUtility.HtmlEncode(line.ProductDescription?.ToString())}</td><td>{WebUtility.HtmlEncode(line.Quantity.ToString())}</td><td>{WebUtility.HtmlEncode(line.UnitPrice.ToString("C", culture))}</td><td>{WebUtility.HtmlEncode(line.Discount.ToString("C", culture))}</td><td>{WebUtility.HtmlEncode(line.Tax.ToString("C", culture))}</td><td>{WebUtility.HtmlEncode(line.TotalAmount.ToString("C", culture))}</td></tr>");
            }
            // All rows are inserted wherever the {{InvoiceLines}} placeholder sits in the
            // template.
            invoiceTemplate = invoiceTemplate.Replace("{{InvoiceLines}}", sbLines.ToString());

            return Encoding.UTF8.GetBytes(invoiceTemplate);
        }

        /// <inheritdoc/>
        public async Task<byte[]> GenerateInvoicePDFAsync(int organizationId, int invoiceId)
        {
            // The HTML comes from GenerateInvoiceAsync and is decoded back from UTF-8, so the PDF
            // shows the same content as the HTML invoice.
            byte[] htmlContentByte = await GenerateInvoiceAsync(organizationId, invoiceId);
            var htmlContent = System.Text.Encoding.UTF8.GetString(htmlContentByte);

            // Makes sure a browser build is available locally before launch. This runs on every
            // call.
            var browserFetcher = new BrowserFetcher();
            await browserFetcher.DownloadAsync();
            // Each call launches its own headless browser with the --no-sandbox argument. The
            // await using declarations close the page and the browser when the method exits,
            // including when an exception is thrown.
            await using var browser = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                Headless = true,
                Args = new[] { "--no-sandbox" }
            });

            await using var page = await browser.NewPageAsync();
            // Waiting for the load event and then for network idle lets images, stylesheets or
            // fonts referenced by the template finish loading before the page is printed.
            await page.SetContentAsync(htmlContent, new SetContentOptions
            {
                WaitUntil = new[] { WaitUntilNavigation.Load }
            });
            await page.WaitForNetworkIdleAsync();

            // Genera il PDF
            var pdfBytes = await page.PdfDataAsync(new PdfOptions
            {
                Format = PaperFormat.A4,
                PrintBackground = true,
                MarginOptions = new MarginOptions
                {
                    Top = "20mm",
                    Bottom = "20mm",
                    Left = "15mm",
                    Right = "15mm"
                }
            });

            // The bytes are the whole PDF file: A4 pages with printed backgrounds, 20 mm top and
            // bottom margins and 15 mm side margins.
            return pdfBytes;
        }

        /// <inheritdoc/>
        public async Task<int> CreateInvoice(int organizationId, Invoice invoice)
        {
            // The integer the repository returns is handed back unchanged as the invoice number.
            int invoiceNumber = await _paymentsRepository.InsertInvoiceAsync(organizationId, invoice);
            return invoiceNumber;
        }

        /// <inheritdoc/>
        public async Task DeleteInvoiceAsync_TEST(int invoiceId)
        {
            await _paymentsRepository.DeleteInvoiceAsync_TEST(invoiceId);
        }

        /// <inheritdoc/>
        public Task SetLicenseEnable(int organizationId, Guid Id, bool enable)
        {
            return _licenseRepository.SetLicenseEnable(organizationId, Id, enable);
        }

        /// <inheritdoc/>
        public Task<bool> CreateOrganizationLicenseAsync(int organizationId)
        {
            return _licenseRepository.CreateOrganizationLicenseAsync(organizationId);
        }

        /// <inheritdoc/>
        public Task<bool> IsOrganizationLicensePresentAsync()
        {
            return _licenseRepository.IsOrganizationLicensePresent();
        }
    }
}
