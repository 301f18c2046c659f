/*
 * Carries one recipient ID with separate flags, subjects and texts for an email notification and
 * an SMS notification.
 */
namespace Oblatec.Modules.Events
{
    public class NotificationEvent
    {
        public string RecipientID { get; set; }
        public bool SendEmail { get; set; }
        public string EmailSubject { get; set; }
        public string EmailMessage { get; set; }
        public bool SendSms { get; set; }
        public string SmsSubject { get; set; }
        public string SmsMessage { get; set; }
    }
}
