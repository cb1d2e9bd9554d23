using Microsoft.Extensions.Logging;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using Alnorel.CyraVan.Core.App.Configuration;

namespace Alnorel.CyraVan.Core.App.Services;

/// <summary>
/// SMTP-based mail service for sending emails.
/// </summary>
public class SmtpMailService : IMailService
{
    private readonly ILogger<SmtpMailService> _logger;

    private readonly MailSenderConfiguration _config;

    /// <summary>
    /// Initializes a new instance of the <see cref="SmtpMailService"/> class.
    /// </summary>
    /// <param name="logger">Logger.</param>
    /// <param name="config">Mail sender configuration.</param>
    public SmtpMailService(ILogger<SmtpMailService> logger, MailSenderConfiguration config)
    {
        _logger = logger;
        _config = config;
    }

    /// <summary>
    /// Sends an email.
    /// </summary>
    /// <param name="email">Destination email.</param>
    /// <param name="subject">Email subject.</param>
    /// <param name="htmlMessage">Email body in HTML format.</param>
    public async Task SendEmailAsync(string email, string subject, string htmlMessage)
    {

        MimeMessage mail = new MimeMessage();
        // MailboxAddress.Parse throws on a malformed address, so a bad configured sender or
        // recipient fails before any connection is made.
        mail.From.Add(MailboxAddress.Parse(_config.EmailFrom));
        mail.To.Add(MailboxAddress.Parse(email));
        mail.Subject = subject;
        mail.Body = new TextPart(MimeKit.Text.TextFormat.Html)
        {
            Text = htmlMessage
        };

        using (SmtpClient smtp = new SmtpClient())
        {
            // With SmtpUseTls off, the connection and any credentials that follow go over the wire
            // without encryption. StartTls upgrades a plain connection, so the port should be one
            // that offers STARTTLS.
            await smtp.ConnectAsync(_config.SmtpServer, _config.SmtpPort,
                _config.SmtpUseTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None);

            // Authentication is skipped entirely when no username is configured; the password
            // alone is never sent.
            if (!string.IsNullOrWhiteSpace(_config.SmtpUsername))
            {
                await smtp.AuthenticateAsync(_config.SmtpUsername, _config.SmtpPassword);
            }

            await smtp.SendAsync(mail);
            // Passing true sends QUIT so the server closes the session cleanly before the client
            // is disposed.
            await smtp.DisconnectAsync(true);
        }
    }

    /// <summary>
    /// Sends an email with a single in-memory attachment.
    /// </summary>
    public Task SendEmailAsync(string email, string subject, string htmlMessage,
        byte[] attachmentBytes, string attachmentName)
    {
        // Delegate to the multi-attachment overload with a singleton list.
        return SendEmailAsync(email, subject, htmlMessage,
            new[] { (attachmentBytes, attachmentName) });
    }

    /// <summary>
    /// Sends an email with one or more in-memory attachments.
    /// </summary>
    public async Task SendEmailAsync(string email, string subject, string htmlMessage,
        IEnumerable<(byte[] bytes, string name)> attachments)
    {
        // BodyBuilder constructs a mixed body (HTML body plus binary parts).
        BodyBuilder bodyBuilder = new BodyBuilder
        {
            HtmlBody = htmlMessage
        };

        foreach ((byte[] content, string fileName) in attachments)
        {
            // The MIME type of each attachment is inferred from the file name's extension.
            bodyBuilder.Attachments.Add(fileName, content);
        }

        MimeMessage mail = new MimeMessage();
        mail.From.Add(MailboxAddress.Parse(_config.EmailFrom));
        mail.To.Add(MailboxAddress.Parse(email));
        mail.Subject = subject;
        mail.Body = bodyBuilder.ToMessageBody();

        using (SmtpClient smtp = new SmtpClient())
        {
            await smtp.ConnectAsync(_config.SmtpServer, _config.SmtpPort,
                _config.SmtpUseTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None);

            if (!string.IsNullOrWhiteSpace(_config.SmtpUsername))
            {
                await smtp.AuthenticateAsync(_config.SmtpUsername, _config.SmtpPassword);
            }

            await smtp.SendAsync(mail);
            await smtp.DisconnectAsync(true);
        }
    }
}
