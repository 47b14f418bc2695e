using System.Net;
using System.Net.Mail;

namespace Pulse
{
    /// <summary>
    /// Sends the site's e-mail through the SMTP server of its settings.
    /// </summary>
    static class Mailer
    {
        public static void Send(Settings settings, string to, string subject, string body)
        {
            // Checked before connecting. A missing host or sender throws instead of skipping, so
            // callers that mail in a loop stop at the first send.
            if (string.IsNullOrWhiteSpace(settings.SmtpHost) || settings.NotificationEmailConfig == null)
                throw new NotificationEmailConfigException("An SMTP host and a notification e-mail sender must be configured to send e-mail.");
            // Each message gets its own client, and both are disposed after the send.
            using (var client = new SmtpClient(settings.SmtpHost, settings.SmtpPort) { EnableSsl = settings.SmtpEnableSsl })
            using (var message = new MailMessage(settings.NotificationEmailConfig.GetSender(), new MailAddress(to)) { Subject = subject, Body = body })
            {
                // With no user name the server is used without credentials.
                if (!string.IsNullOrEmpty(settings.SmtpUsername))
                    client.Credentials = new NetworkCredential(settings.SmtpUsername, settings.SmtpPassword);
                client.Send(message);
            }
        }
    }
}
