/*
 * Tests the program's mailbox listener end to end against a local IMAP server. A derived factory
 * adds mail settings; the tests then append mails to the inbox and poll the listener's two result
 * folders until each mail shows up. A mail from a known user must land in Polling-Handled and one
 * from an unknown sender in Polling-Errors. Mails that carry only an attachment, or that embed an
 * earlier message, must also be handled.
 */
using System;
using System.Diagnostics;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using Xunit;

namespace Oblatec.Tests
{
    /// <summary>
    /// The program with its e-mail listener on the IMAP server that .ci/imap sets up.
    /// </summary>
    public class ListenerFactory : OblatecFactory
    {
        /// <summary>
        /// Points the listener at the same local server, port and account that Imap uses, and at
        /// the address that Deliver sends to.
        /// </summary>
        public ListenerFactory()
        {
            Settings["Oblatec:Mail:ImapServer"] = "localhost";
            Settings["Oblatec:Mail:ImapPort"] = "993";
            Settings["Oblatec:Mail:Username"] = "oblatec";
            Settings["Oblatec:Mail:Password"] = "oblatec";
            Settings["Oblatec:Mail:ListenerAddress"] = "lab@localhost";
        }
    }

    public class EmailListenerTests : IClassFixture<ListenerFactory>
    {
        private readonly ListenerFactory _factory;

        public EmailListenerTests(ListenerFactory factory)
        {
            _factory = factory;
            _factory.CreateClient();
        }

        /// <summary>
        /// Opens a new SSL connection and logs in; the caller must dispose the client.
        /// </summary>
        private static ImapClient Imap()
        {
            var client = new ImapClient();
            client.Connect("localhost", 993, true);
            client.Authenticate("oblatec", "oblatec");
            return client;
        }

        /// <summary>
        /// Puts a mail to the listener's address into the inbox and waits until it is moved to one
        /// of the listener's folders; answers that folder.
        /// </summary>
        private static string Deliver(string from, MimeEntity body = null)
        {
            // A fresh GUID in the subject lets the search below find this mail and no other.
            var subject = "Mail " + Guid.NewGuid();
            using var imap = Imap();
            var message = new MimeMessage { Subject = subject, Body = body ?? new TextPart("html") { Text = "<p>hello</p>" } };
            message.From.Add(MailboxAddress.Parse(from));
            message.To.Add(MailboxAddress.Parse("lab@localhost"));
            // Append places the mail straight into the inbox, without going through a mail
            // transfer.
            imap.Inbox.Append(message);

            var clock = Stopwatch.StartNew();
            // Polls both folders every half second for up to 30 seconds. A null result means the
            // mail reached neither folder in time, which makes the caller's assertion fail.
            while (clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                foreach (var name in new[] { "Polling-Handled", "Polling-Errors" })
                {
                    // The folders are looked up under the first personal namespace.
                    var folder = imap.GetFolder(imap.PersonalNamespaces[0]).GetSubfolder(name);
                    // Each folder is opened read-only and closed after its search.
                    folder.Open(FolderAccess.ReadOnly);
                    var found = folder.Search(MailKit.Search.SearchQuery.SubjectContains(subject)).Count > 0;
                    folder.Close();
                    if (found)
                        return name;
                }
                System.Threading.Thread.Sleep(500);
            }
            return null;
        }

        [Fact]
        public void AMailFromAUserIsHandledAndOneFromAStrangerGoesToErrors()
        {
            Assert.Equal("Polling-Handled", Deliver("seed-user@oblatec.example"));
            Assert.Equal("Polling-Errors", Deliver("stranger@elsewhere.example"));
        }

        [Fact]
        public void MailsWithoutATextBodyOrWithAForwardedMailAreHandled()
        {
            // The body is a single CSV attachment with no text part.
            var onlyAttachment = new MimePart("text", "csv") { Content = new MimeContent(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes("a,b"))), FileName = "data.csv", ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) };
            Assert.Equal("Polling-Handled", Deliver("seed-user@oblatec.example", onlyAttachment));

            var forwarded = new MimeMessage { Subject = "Earlier", Body = new TextPart("plain") { Text = "earlier text" } };
            // An html part is followed by a message part that carries an earlier mail.
            var withForward = new Multipart("mixed") { new TextPart("html") { Text = "<p>see below</p>" }, new MessagePart { Message = forwarded, ContentId = "earlier@localhost" } };
            Assert.Equal("Polling-Handled", Deliver("seed-user@oblatec.example", withForward));
        }
    }
}
