/*
 * Polls an IMAP mailbox and moves messages through subfolders of the first personal namespace.
 * FetchMails moves each message addressed to a handled recipient from the inbox into
 * Polling-InProgress and returns it with its UID there. The caller then processes each mail and
 * calls MoveToHandled or MoveToErrors, which move it by that UID to Polling-Handled or
 * Polling-Errors. The connection is opened and authenticated in the constructor and shared by
 * every call until Dispose closes it. AddRule adds exact addresses that are handled even when they
 * fail the address checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using Oblatec.Core.Settings;

namespace Oblatec.Core.Emails
{
    public class MimeMessageWithUniqueId
    {
        public MimeMessage MimeMessage { get; set; }
        public UniqueId UniqueId { get; set; }
    }

    public class EmailFetcher : IDisposable
    {
        private readonly ImapClient _client;
        private readonly List<string> _rules = new List<string>();

        public EmailFetcher(OblatecSettings.MailSettings mailSettings)
        {
            _client = new ImapClient();
            if (mailSettings is null) return;
            // The true argument requests SSL; with null settings the constructor returns before
            // this, leaving the client unconnected.
            _client.Connect(mailSettings.ImapServer, mailSettings.ImapPort, true);
            _client.Authenticate(mailSettings.Username, mailSettings.Password);
        }

        public void AddRule(string rule) {
            _rules.Add(rule);
        }

        public List<MimeMessageWithUniqueId> FetchMails()
        {
            IMailFolder inbox = _client.Inbox;
            var parent = _client.GetFolder(_client.PersonalNamespaces[0]);
            var inprogress = parent.GetSubfolder("Polling-InProgress");
            List<MimeMessageWithUniqueId> mails = new List<MimeMessageWithUniqueId>();
            inbox.Open(FolderAccess.ReadWrite);
            // Fetching from 0 to -1 covers every message in the inbox but asks only for UIDs; each
            // full message is then downloaded one by one.
            foreach (var summary in inbox.Fetch(0, -1, MessageSummaryItems.UniqueId))
            {
                // Any failure while loading, checking or moving a message leaves it out of the
                // result, and the loop goes on with the next message.
                try
                {
                    var message = inbox.GetMessage(summary.UniqueId);
                    if (!ShouldHandleEmail(message))
                    {
                        continue;
                    }
                    // The move gives the message a new UID in the target folder; that UID, not the
                    // inbox one, is stored for the next moves. A server that does not report it
                    // leaves it to be found below.
                    var movedUniqueId = inbox.MoveTo(summary.UniqueId, inprogress);
                    mails.Add(new MimeMessageWithUniqueId {UniqueId = movedUniqueId ?? UniqueId.Invalid, MimeMessage = message});
                }
                catch (Exception)
                {
                    
                }
            }
            inbox.Close();
            // Moved mails without a reported UID are found in the in-progress folder by their
            // Message-Id.
            var withoutUniqueId = mails.Where(m => !m.UniqueId.IsValid && m.MimeMessage.MessageId != null).ToList();
            if (withoutUniqueId.Any())
            {
                inprogress.Open(FolderAccess.ReadOnly);
                foreach (var mail in withoutUniqueId)
                    mail.UniqueId = inprogress.Search(SearchQuery.HeaderContains("Message-Id", mail.MimeMessage.MessageId)).LastOrDefault();
                inprogress.Close();
            }
            return mails;
        }

        public void MoveToErrors(MimeMessageWithUniqueId mail)
        {
            IMailFolder inprogress = _client.GetFolder(_client.PersonalNamespaces[0]).GetSubfolder("Polling-InProgress");
            IMailFolder errors = _client.GetFolder(_client.PersonalNamespaces[0]).GetSubfolder("Polling-Errors");
            inprogress.Open(FolderAccess.ReadWrite);
            // The UID must come from Polling-InProgress as returned by FetchMails, since UIDs are
            // given per folder.
            inprogress.MoveTo(mail.UniqueId, errors);
            inprogress.Close();
        }

        public void MoveToHandled(MimeMessageWithUniqueId mail)
        {
            IMailFolder inprogress = _client.GetFolder(_client.PersonalNamespaces[0]).GetSubfolder("Polling-InProgress");
            IMailFolder handled = _client.GetFolder(_client.PersonalNamespaces[0]).GetSubfolder("Polling-Handled");
            inprogress.Open(FolderAccess.ReadWrite);
            inprogress.MoveTo(mail.UniqueId, handled);
            inprogress.Close();
        }

        public bool ShouldHandleEmailAddress(string address)
        {
            // && binds tighter than ||, so an address is handled if it matches the cloud pattern
            // and is not a dev address, or if it equals a rule. A dev- address also matches the
            // cloud pattern, so it is refused unless a rule lists it.
            return EmailParsing.IsValidAddress(address) && !EmailParsing.IsDevAddress(address) || MatchesRule(address);
        }

        private bool ShouldHandleEmail(MimeMessage message)
        {
            var to = message.To.Mailboxes;
            var cc = message.Cc.Mailboxes;
            var bcc = message.Bcc.Mailboxes;
            // Union drops repeated mailboxes; a message is handled as soon as any recipient in To,
            // Cc or Bcc passes.
            IEnumerable<MailboxAddress> union = to.Union(cc).Union(bcc);
            foreach(MailboxAddress email in union)
                if (ShouldHandleEmailAddress(email.Address))
                    return true;
            return false;
        }

        /// <summary>
        /// Rules are whole addresses compared while ignoring case, not patterns; with no rules
        /// nothing matches.
        /// </summary>
        private bool MatchesRule(string address) {
            if (_rules.Count == 0) return false;
            foreach(string rule in _rules) {
                if (rule.Equals(address, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public void Dispose()
        {
            _client.Disconnect(true);
            _client.Dispose();
        }
    }
}
