/*
 * Checks notification delivery. A subscription records when it was modified. A new request in a
 * watched inbox reaches the subscriber over the SignalR hub, in the notifications table and by
 * email. A request set to Sent writes a text-message file. A signed-in request records a logon.
 * NotificationFactory points mail at a local SMTP server on port 8025, which writes messages into
 * a maildir, and points texts at a temporary outbox folder. Delivery happens later than the
 * triggering save, so results on disk or in the database are polled with Eventually.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess;
using Oblatec.Modules.DataUpload;
using Oblatec.Modules.Notifications;
using Xunit;
using Task = System.Threading.Tasks.Task;
using File = System.IO.File;

namespace Oblatec.Tests
{
    /// <summary>
    /// The program with the SMTP server that .ci/smtp starts and an SMS outbox of its own.
    /// </summary>
    public class NotificationFactory : OblatecFactory
    {
        /// <summary>
        /// A fixed folder shared with the SMTP server; delivered messages are read from its "new"
        /// subfolder.
        /// </summary>
        public const string Maildir = "/tmp/oblatec-smtp-mail";
        /// <summary>
        /// A new GUID per factory instance keeps each run's texts in a folder of their own.
        /// </summary>
        public string Outbox { get; } = Path.Combine(Path.GetTempPath(), "oblatec-sms-" + Guid.NewGuid().ToString("N"));

        public NotificationFactory()
        {
            Settings["Oblatec:Mail:SmtpServer"] = "localhost";
            Settings["Oblatec:Mail:SmtpPort"] = "8025";
            Settings["Oblatec:Mail:From"] = "oblatec@localhost";
            Settings["Oblatec:Sms:Outbox"] = Outbox;
        }
    }

    public class NotificationTests : IClassFixture<NotificationFactory>
    {
        private readonly NotificationFactory _factory;

        public NotificationTests(NotificationFactory factory)
        {
            _factory = factory;
            // Starts the program's host as soon as the class is built.
            _factory.CreateClient();
        }

        private JArray Save(string json, string user)
        {
            using var scope = _factory.ScopeAs(user);
            return JArray.FromObject(scope.ServiceProvider.GetRequiredService<SaveEntitiesService>().Save(JObject.Parse(json)));
        }

        /// <summary>
        /// Polls up to 100 times, 200 ms apart, for about 20 seconds in all. It returns the first
        /// non-null value, or null if nothing appears, and the callers then assert on the result.
        /// </summary>
        private static T Eventually<T>(Func<T> read) where T : class
        {
            for (var i = 0; i < 100; i++)
            {
                var value = read();
                if (value != null)
                    return value;
                Thread.Sleep(200);
            }
            return null;
        }

        [Fact]
        public void AnEditedSubscriptionRecordsItsModification()
        {
            using var scope = _factory.ScopeAs("USER");
            using var db = _factory.Dam.CreateEFContext();
            var subscription = new Subscription { ID = "SUB" + Guid.NewGuid().ToString("N").Substring(0, 8), UserID = "USER", Type = SubscriptionEnum.NEW_REQUEST_IN_INBOX, Status = "Active", Email = true };
            db.Subscriptions.Add(subscription);
            db.SaveChanges();
            // The first timestamp is taken after the insert; the 20 ms pause before the status
            // change keeps the second save's timestamp clearly later.
            var created = subscription.ModifiedUtc;

            Thread.Sleep(20);
            subscription.Status = "Inactive";
            db.SaveChanges();
            Assert.True(subscription.ModifiedUtc > created);
        }

        [Fact]
        public async Task ANewRequestInAWatchedInboxNotifiesTheSubscriberOnTheHubAndByEmail()
        {
            var inbox = Save(@"{ ""entities"": [ { ""eClass"": ""RequestInbox"", ""name"": ""Inbox " + Guid.NewGuid() + @""" } ] }", "ADMIN")[0].Value<string>("ID");
            using (var db = _factory.Dam.CreateEFContext())
            {
                // Condition is JSON naming the inbox, such as {"inboxID": "<inbox ID>"}, which
                // ties this subscription for USER to the new inbox.
                db.Subscriptions.Add(new Subscription { ID = "SUB" + Guid.NewGuid().ToString("N").Substring(0, 8), UserID = "USER", Type = SubscriptionEnum.NEW_REQUEST_IN_INBOX, Status = "Active", Email = true, Condition = new JObject { { "inboxID", inbox } }.ToString() });
                db.SaveChanges();
            }

            var received = new System.Threading.Tasks.TaskCompletionSource<JObject>();
            // The hub is signed in with the seeded account whose notifications belong to USER, the
            // same address the email check at the end looks for.
            var token = await _factory.CreateClient().TokenFor("seed-user@oblatec.example");
            // Long polling sends every hub request through the in-memory server's handler supplied
            // below, with the token attached on each one.
            await using var hub = new HubConnectionBuilder()
                .WithUrl(new Uri(_factory.Server.BaseAddress, "hubs/notifications"), HttpTransportType.LongPolling, options =>
                {
                    options.HttpMessageHandlerFactory = _ => _factory.Server.CreateHandler();
                    options.AccessTokenProvider = () => Task.FromResult(token);
                })
                .AddNewtonsoftJsonProtocol()
                .Build();
            // The handler is registered before StartAsync so no message is missed; TrySetResult
            // keeps only the first one.
            hub.On<JObject>(SubscriptionManager.HUB_METHOD, n => received.TrySetResult(n));
            await hub.StartAsync();

            // The request is saved by USER2, not by the subscriber.
            var request = Save(@"{ ""entities"": [ { ""eClass"": ""Request"", ""name"": ""Request " + Guid.NewGuid() + @""", ""inboxID"": """ + inbox + @""", ""sentByID"": ""USER2"" } ] }", "USER2")[0].Value<string>("ID");

            // If nothing arrives within 20 seconds, WaitAsync throws a TimeoutException and the
            // test fails.
            var notification = await received.Task.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Contains(request, notification.Value<string>("content"));
            using (var db = _factory.Dam.CreateEFContext())
                Assert.True(db.Notifications.Any(n => n.UserID == "USER" && n.Content.Contains(request)));
            // The email is a file in the maildir that mentions both the request ID and the
            // subscriber's address; it is polled because SMTP delivery finishes later.
            Assert.NotNull(Eventually(() => Directory.GetFiles(Path.Combine(NotificationFactory.Maildir, "new")).FirstOrDefault(f => File.ReadAllText(f).Contains(request) && File.ReadAllText(f).Contains("seed-user@oblatec.example"))));
        }

        [Fact]
        public void ARequestReachingSentTextsItsRecipient()
        {
            var inbox = Save(@"{ ""entities"": [ { ""eClass"": ""RequestInbox"", ""name"": ""Inbox " + Guid.NewGuid() + @""" } ] }", "ADMIN")[0].Value<string>("ID");
            var request = Save(@"{ ""entities"": [ { ""eClass"": ""Request"", ""name"": ""Request " + Guid.NewGuid() + @""", ""inboxID"": """ + inbox + @""", ""sentByID"": ""USER2"" } ] }", "USER2")[0].Value<string>("ID");

            // The recipient and the Sent status are set straight through EF in a USER2 scope; the
            // test expects this change to produce the text.
            using (_factory.ScopeAs("USER2"))
            using (var db = _factory.Dam.CreateEFContext())
            {
                var row = db.Requests.Single(r => r.ID == request);
                row.RecipientID = "USER";
                row.Status = "Sent";
                db.SaveChanges();
            }

            // The outbox folder may not exist until the first text is written, so it is checked
            // before listing; texts for USER end in "-USER.txt".
            var sms = Eventually(() => Directory.Exists(_factory.Outbox) ? Directory.GetFiles(_factory.Outbox, "*-USER.txt").FirstOrDefault() : null);
            Assert.Contains("Request sent from USER2 [" + request + "]", File.ReadAllText(sms));
        }

        [Fact]
        public async Task ASignedInRequestRecordsTheLogOn()
        {
            var client = await _factory.CreateClient().SignedInAs("seed-user2@oblatec.example");
            // Any authenticated request will do; the logon row is written later, so it is polled
            // and must have started within the last minute.
            await client.GetAsync("/api/sciqu/test");
            var logon = Eventually(() =>
            {
                using var db = _factory.Dam.CreateEFContext();
                return db.UserLogons.FirstOrDefault(l => l.UserID == "USER2");
            });
            Assert.True(logon.LastSessionStartedUtc > DateTime.UtcNow.AddMinutes(-1));
        }
    }
}
