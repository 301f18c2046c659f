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
        public EmailLocalListener(string address, OblatecSettings settings, EmailManager eman, ICurrentUserAccessor cua)
        {
            _handler = new EmailHandler(eman, cua);
            _address = address;
            _settings = settings;
        }

        public void Start(int period = 5000)
        {
            new System.Threading.Timer(Poll, null, 0, period);
        }


        public void Poll(object state)
        {
            using (Oblatec.Core.Emails.EmailFetcher fetcher = new Core.Emails.EmailFetcher(_settings.Mail))
            {
                fetcher.AddRule(_address);
                var mails = fetcher.FetchMails();

                foreach(var mail in mails)
                {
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
    }
}
