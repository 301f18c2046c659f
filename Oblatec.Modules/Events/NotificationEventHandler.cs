/*
 * Looks up the recipient through the user manager, then sends the email and the SMS, each only
 * when its flag is set, awaiting the email before the SMS.
 */
using System.Threading.Tasks;
using Oblatec.Core.Common.Interfaces;
using Rebus.Handlers;

namespace Oblatec.Modules.Events
{
    public class NotificationEventHandler : IHandleMessages<NotificationEvent>
    {
        private readonly IEmailSender _emailSender;
        private readonly ISmsSender _smsSender;
        private readonly IOblatecUserManager _userManager;

        public NotificationEventHandler(IEmailSender emailSender, ISmsSender smsSender, IOblatecUserManager userManager)
        {
            _emailSender = emailSender;
            _smsSender = smsSender;
            _userManager = userManager;
        }

        public async Task Handle(NotificationEvent ev)
        {
            // The found user's ID, not RecipientID itself, is what both senders receive.
            Core.DataAccess.User recipient = _userManager.Find(ev.RecipientID);

            if (ev.SendEmail) {
                await _emailSender.SendEmailAsync(recipient.ID, ev.EmailSubject, ev.EmailMessage);
            }

            if (ev.SendSms) {
                await _smsSender.SendSmsAsync(recipient.ID, ev.SmsMessage);
            }
        }
    }
}
