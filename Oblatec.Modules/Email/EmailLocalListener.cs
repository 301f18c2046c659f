/*
 * Polls the mail server on a timer, fetching with a rule built from one address, hands each
 * message to an EmailHandler and files it as handled or as an error. Polling begins only with
 * Start, and each tick opens its own fetcher, so polls share only the handler.
 */
using System.Threading;
using System.Net.Sockets;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.Settings;

namespace Oblatec.Modules.Email
{
    public class EmailLocalListener
    {
        private readonly EmailHandler _handler;
        private readonly string _address;
        private readonly OblatecSettings _settings;
        public EmailLocalListener(string address, OblatecSettings settings, EmailManager emailManager, ICurrentUserAccessor currentUserAccessor)
        {
            // Built once here and reused by every poll.
            _handler = new EmailHandler(emailManager, currentUserAccessor);
            _address = address;
            _settings = settings;
        }

        private Timer _timer;

        /// <summary>
        /// The timer is kept, so polling goes on for as long as the listener lives.
        /// </summary>
        public void Start(int period = 5000)
        {
            // A due time of 0 polls at once, then every period milliseconds; ticks run on pool
            // threads and may overlap if one poll is slow.
            _timer = new System.Threading.Timer(Poll, null, 0, period);
        }


        public void Poll(object state)
        {
            // A poll that fails, for example while the server is away, is logged and the next
            // one tries again.
            try
            {
                using (Oblatec.Core.Emails.EmailFetcher fetcher = new Core.Emails.EmailFetcher(_settings.Mail))
                {
                    fetcher.AddRule(_address);
                    var mails = fetcher.FetchMails();

                    foreach(var mail in mails)
                    {
                        // A failure on one message moves only that message to errors, and the loop
                        // goes on with the rest.
                        try
                        {
                            _handler.HandleEmail(Core.Emails.EmailCreator.CreateFromMimeMessage(mail.MimeMessage));
                            fetcher.MoveToHandled(mail);
                        } catch
                        {
                            fetcher.MoveToErrors(mail);
                        }
                    }

                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.TraceError("E-mail poll failed: " + e.Message);
            }
        }
    }
}
