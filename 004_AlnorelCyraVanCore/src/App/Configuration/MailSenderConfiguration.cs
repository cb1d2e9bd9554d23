/*
 * Plain settings for sending mail, with SendGrid and SMTP fields side by side; UseSendGrid
 * defaults to true, SmtpPort to 25 and SmtpUseTls to false.
 */
namespace Alnorel.CyraVan.Core.App.Configuration
{
    public class MailSenderConfiguration
    {
        public string? SendGridKey { get; set; }
        public string? EmailFrom { get; set; }
        public string? UserFrom { get; set; }
        public bool UseSendGrid { get; set; } = true;
        public string? SmtpServer { get; set; }
        public int SmtpPort { get; set; } = 25;
        public bool SmtpUseTls { get; set; } = false;
        public string? SmtpUsername { get; set; }
        public string? SmtpPassword { get; set; }
    }
}
