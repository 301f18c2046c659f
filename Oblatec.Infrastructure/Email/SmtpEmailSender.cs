/*
 * Sends one HTML message per call, from the Mail settings' From address to the e-mail of the user
 * that the user manager finds for the ID. Each call opens its own SMTP connection, sends, and
 * disconnects.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.Settings;
using Task = System.Threading.Tasks.Task;

namespace Oblatec.Infrastructure.Email
{
    /// <summary>
    /// Sends HTML e-mail to a user's address over the SMTP server of the Mail settings.
    /// </summary>
    public class SmtpEmailSender : IEmailSender
    {
        private readonly OblatecSettings.MailSettings _settings;
        private readonly IOblatecUserManager _users;

        public SmtpEmailSender(OblatecSettings settings, IOblatecUserManager users)
        {
            _settings = settings.Mail;
            _users = users;
        }

        public async Task SendEmailAsync(string userID, string subject, string message)
        {
            var mail = new MimeMessage { Subject = subject, Body = new TextPart("html") { Text = message } };
            mail.From.Add(MailboxAddress.Parse(_settings.From));
            mail.To.Add(MailboxAddress.Parse(_users.Find(userID).Email));

            using var client = new SmtpClient();
            // Auto lets MailKit choose SSL or STARTTLS from the port and what the server offers.
            await client.ConnectAsync(_settings.SmtpServer, _settings.SmtpPort, SecureSocketOptions.Auto);
            await client.SendAsync(mail);
            // Passing true sends QUIT before the connection is closed.
            await client.DisconnectAsync(true);
        }
    }
}
