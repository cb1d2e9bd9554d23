/*
 * Sends HTML email through a SendGrid client, with the sender address and name taken from
 * MailSenderConfiguration. The three SendEmailAsync overloads build the same single-recipient
 * message and differ only in how many attachments they add. Each turns click tracking off and
 * hands the message to SendAsync, which logs a rejected send instead of throwing. Exceptions
 * thrown by the client itself reach the caller.
 */
using Microsoft.Extensions.Logging;
using Alnorel.CyraVan.Core.App.Configuration;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace Alnorel.CyraVan.Core.App.Services
{
    public class SendGridMailService : IMailService
    {
        private readonly ISendGridClient _client;
        private readonly ILogger<SendGridMailService> _logger;
        private readonly MailSenderConfiguration _config;

        public SendGridMailService(
            ISendGridClient client,
            ILogger<SendGridMailService> logger,
            MailSenderConfiguration config)
        {
            _client = client;
            _logger = logger;
            _config = config;
        }

        private async Task SendAsync(SendGridMessage msg, string email, string subject)
        {
            // A non-success status does not throw, so the returned task completes normally and the
            // log is the only record of the rejection.
            Response? response = await _client.SendEmailAsync(msg);

            if (!response.IsSuccessStatusCode)
            {
                // The status is cast to int and the response body is read so the log shows
                // SendGrid's numeric code and its explanation.
                _logger.LogError("SendGrid rejected the mail '{Subject}' to {Email}: {Status} {Body}",
                    subject, email, (int)response.StatusCode, await response.Body.ReadAsStringAsync());
            }
        }

        public Task SendEmailAsync(string email, string subject, string htmlMessage)
        {
            var msg = new SendGridMessage
            {
                From = new EmailAddress(_config.EmailFrom, _config.UserFrom),
                Subject = subject,
                HtmlContent = htmlMessage,
            };
            msg.AddTo(new EmailAddress(email));
            // Turning tracking off for both HTML and text keeps SendGrid from rewriting links in
            // the message.
            msg.SetClickTracking(enable: false, enableText: false);
            return SendAsync(msg, email, subject);
        }

        public Task SendEmailAsync(string email, string subject, string htmlMessage, byte[] attachmentBytes, string attachmentName)
        {
            var msg = new SendGridMessage
            {
                From = new EmailAddress(_config.EmailFrom, _config.UserFrom),
                Subject = subject,
                HtmlContent = htmlMessage,
            };
            msg.AddTo(new EmailAddress(email));
            // SendGrid expects attachment content as base64, and attachmentName becomes the file
            // name shown to the recipient.
            msg.AddAttachment(attachmentName, Convert.ToBase64String(attachmentBytes));
            msg.SetClickTracking(enable: false, enableText: false);
            return SendAsync(msg, email, subject);
        }

        public Task SendEmailAsync(string email, string subject, string htmlMessage, IEnumerable<(byte[] bytes, string name)> attachments)
        {
            var msg = new SendGridMessage
            {
                From = new EmailAddress(_config.EmailFrom, _config.UserFrom),
                Subject = subject,
                HtmlContent = htmlMessage,
            };
            msg.AddTo(new EmailAddress(email));
            // Each tuple becomes one attachment, and an empty sequence sends the mail with none.
            foreach (var (bytes, fileName) in attachments)
            {
                msg.AddAttachment(fileName, Convert.ToBase64String(bytes));
            }
            msg.SetClickTracking(enable: false, enableText: false);
            return SendAsync(msg, email, subject);
        }
    }
}
