/*
 * Declares e-mail sending in three overloads: an HTML body alone, with one attachment given as
 * bytes and a name, or with any number of byte-and-name attachment tuples.
 */
using Microsoft.Extensions.Options;
using SendGrid;
using SendGrid.Helpers.Mail;
using System.Net.Http.Headers;

namespace Alnorel.CyraVan.Core.App.Services
{
    public interface IMailService
    {
        Task SendEmailAsync(string email, string subject, string htmlMessage);
        Task SendEmailAsync(string email, string subject, string htmlMessage, byte[] attachmentBytes, string attachmentName);
        Task SendEmailAsync(string email, string subject, string htmlMessage, IEnumerable<(byte[] bytes, string name)> attachments);
    }
}
