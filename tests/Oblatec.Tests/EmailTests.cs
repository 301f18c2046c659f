/*
 * Tests the HTTP e-mail endpoint. A posted form carries the mail as JSON with an auth token, plus
 * an optional file, and the program files it as messages in a thread on the entity the mail names.
 * The first test inserts a project, posts a mail naming it, and follows the thread, message and
 * file rows by query. It then posts one reply that marks the thread ID in angle brackets and one
 * that does not. The second test checks the error codes for a JSON body, a wrong token and an
 * unknown sender.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Settings;
using Oblatec.Modules.Files;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace Oblatec.Tests
{
    public class EmailTests : IClassFixture<OblatecFactory>
    {
        private readonly OblatecFactory _factory;

        public EmailTests(OblatecFactory factory)
        {
            // Unlike the other test classes, the constructor does not create a client; each test
            // creates the client it posts with.
            _factory = factory;
        }

        /// <summary>
        /// Builds the form the endpoint reads: a mailData part holding auth, from, subject and
        /// body, plus an attachment part named results.csv when one is given. The default auth
        /// value is the one the tests expect to be accepted.
        /// </summary>
        private static MultipartFormDataContent Mail(string from, string body, string auth = "MAIL_AUTH_TOKEN", string attachment = null)
        {
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(new JObject { { "auth", auth }, { "from", from }, { "subject", "Results" }, { "body", body } }.ToString()), "mailData");
            if (attachment != null)
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(attachment)), "attachment", "results.csv");
            return form;
        }


        [Fact]
        public async Task AMailLandsInAThreadOnTheEntityItNamesAndARepliesInTheSameThread()
        {
            var client = _factory.CreateClient();
            // A random upper-cased suffix keeps the project ID unique for each run.
            var project = "PRJMAIL" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            using (var scope = _factory.ScopeAs("USER"))
            using (var db = _factory.Dam.CreateEFContext())
            {
                // {0} is passed to ExecuteSqlRaw as a parameter and fills both ID and Name with
                // the project ID.
                db.Database.ExecuteSqlRaw("INSERT INTO MD_Project (ID, SortIndex, CreatedDate, CreatedUtc, CreatedBy, Version, ModifiedDate, ModifiedUtc, ModifiedBy, Status, Name, DepartmentID, Type, UserID) VALUES ({0}, 0, '2026-01-01', '2026-01-01 00:00:00', 'USER', 0, '2026-01-01', '2026-01-01 00:00:00', 'USER', 'Initial', {0}, 'SCIF', 'Project', 'USER')", project);
            }

            // The body's first line is the project ID, which is how the mail is expected to find
            // its entity.
            var response = await client.PostAsync("/api/email", Mail("seed-user@oblatec.example", project + "\nplease look", attachment: "a,b\n1,2"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);

            var thread = (string)_factory.Scalar("SELECT ID FROM Core_MessageThread WHERE SubjectClass = 'Project' AND SubjectID = @id", "@id", project);
            Assert.NotNull(thread);
            var message = (string)_factory.Scalar("SELECT ID FROM Core_Message WHERE ThreadID = @id", "@id", thread);
            var attachment = (string)_factory.Scalar("SELECT ID FROM Core_File WHERE SubjectID = @id AND Type = 'Attachment'", "@id", message);
            // Besides the attachment, the raw mail is stored as a RawEmailContent file on the same
            // message.
            Assert.NotNull(_factory.Scalar("SELECT ID FROM Core_File WHERE SubjectID = @id AND Type = 'RawEmailContent'", "@id", message));
            using (var scope = _factory.ScopeAs("USER"))
            {
                // The FileManager is built by hand from a new EF context, the configured file
                // storage and the factory's Dam.
                var files = new FileManager(_factory.Dam.CreateEFContext(), scope.ServiceProvider.GetRequiredService<OblatecSettings>().FileStorage, _factory.Dam);
                Assert.Equal("a,b\n1,2", Encoding.UTF8.GetString(files.Get(attachment).Content));
                // The attachment part is sent without a content type, so text/csv must be derived
                // from the .csv file name.
                Assert.Equal("text/csv", files.Get(attachment).MediaType);
            }

            // A "threadid: <ID>" line with angle brackets places the reply in that thread, which
            // raises its message count to 2.
            await client.PostAsync("/api/email", Mail("seed-user@oblatec.example", "thanks\nthreadid: <" + thread + ">"));
            Assert.Equal(2L, Convert.ToInt64(_factory.Scalar("SELECT COUNT(*) FROM Core_Message WHERE ThreadID = @id", "@id", thread)));

            // Without angle brackets the line does not count as a thread reference: the request
            // still returns OK, but the count stays at 2.
            var unmarked = await client.PostAsync("/api/email", Mail("seed-user@oblatec.example", "thanks\nthreadid: " + thread));
            Assert.Equal(HttpStatusCode.OK, unmarked.StatusCode);
            Assert.Equal(2L, Convert.ToInt64(_factory.Scalar("SELECT COUNT(*) FROM Core_Message WHERE ThreadID = @id", "@id", thread)));
        }

        [Fact]
        public async Task WrongBodiesTokensAndSendersAreRefused()
        {
            var client = _factory.CreateClient();
            // A JSON body instead of a form is refused with 400 and an error array whose first
            // code is BadRequest.
            var json = await client.PostAsync("/api/email", new StringContent("{}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.BadRequest, json.StatusCode);
            Assert.Equal("BadRequest", JArray.Parse(await json.Content.ReadAsStringAsync())[0].Value<string>("code"));

            var token = await client.PostAsync("/api/email", Mail("seed-user@oblatec.example", "x", auth: "wrong"));
            Assert.Equal("NOT_AUTHORIZED", JArray.Parse(await token.Content.ReadAsStringAsync())[0].Value<string>("code"));

            // A sender that matches no user is refused with NO_ACCESS, even when the token is
            // correct.
            var stranger = await client.PostAsync("/api/email", Mail("stranger@elsewhere.example", "x"));
            Assert.Equal("NO_ACCESS", JArray.Parse(await stranger.Content.ReadAsStringAsync())[0].Value<string>("code"));
        }
    }
}
