/*
 * Calls the email and sciqu HTTP endpoints as seeded, signed-in accounts and checks the results
 * with SQL scalars. The first test posts an email form, which creates a thread named after the
 * subject. It then finds that thread and its message and moves them through marking a decision,
 * reopening and resolving. The second test inserts an entry reference row with raw SQL and deletes
 * it through the API, then checks that a deletion audit row was written and what error a second
 * delete returns.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace Oblatec.Tests
{
    public class SciQuTests : IClassFixture<OblatecFactory>
    {
        private readonly OblatecFactory _factory;

        public SciQuTests(OblatecFactory factory)
        {
            _factory = factory;
        }


        /// <summary>
        /// Serialises any object, anonymous ones included, as a UTF-8 JSON request body.
        /// </summary>
        private static StringContent Json(object body) => new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");

        [Fact]
        public async Task MessagesAndThreadsAreMarkedAndReopened()
        {
            var client = await _factory.CreateClient().SignedInAs("seed-user@oblatec.example");
            // The test endpoint must answer with the plain text "ok".
            Assert.Equal("ok", await client.GetStringAsync("/api/sciqu/test"));

            var subject = "Question " + Guid.NewGuid();
            // The mail data is sent as one JSON string in a multipart field named mailData,
            // carrying an auth value, the sender, the subject and the body.
            var form = new MultipartFormDataContent { { new StringContent(new JObject { { "auth", "MAIL_AUTH_TOKEN" }, { "from", "seed-user@oblatec.example" }, { "subject", subject }, { "body", "what now" } }.ToString()), "mailData" } };
            (await client.PostAsync("/api/email", form)).EnsureSuccessStatusCode();
            // The subject carries a GUID, so the name finds exactly this thread, and the thread ID
            // then finds its message.
            var thread = (string)_factory.Scalar("SELECT ID FROM Core_MessageThread WHERE Name = @id", "@id", subject);
            var message = (string)_factory.Scalar("SELECT ID FROM Core_Message WHERE ThreadID = @id", "@id", thread);

            (await client.PostAsync("/api/sciqu/MarkDecision", Json(new { messageID = message }))).EnsureSuccessStatusCode();
            // Marking a message as a decision sets its status to Decision and also resolves its
            // thread.
            Assert.Equal("Decision", _factory.Scalar("SELECT Status FROM Core_Message WHERE ID = @id", "@id", message));
            Assert.Equal("Resolved", _factory.Scalar("SELECT Status FROM Core_MessageThread WHERE ID = @id", "@id", thread));

            (await client.PostAsync("/api/sciqu/ReopenThread", Json(new { threadID = thread }))).EnsureSuccessStatusCode();
            // The thread can be reopened and then resolved again directly.
            Assert.Equal("Open", _factory.Scalar("SELECT Status FROM Core_MessageThread WHERE ID = @id", "@id", thread));
            (await client.PostAsync("/api/sciqu/ResolveThread", Json(new { threadID = thread }))).EnsureSuccessStatusCode();
            Assert.Equal("Resolved", _factory.Scalar("SELECT Status FROM Core_MessageThread WHERE ID = @id", "@id", thread));

            // An unknown message ID ends in status 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsync("/api/sciqu/MarkDecision", Json(new { messageID = "NOSUCH" }))).StatusCode);
        }

        [Fact]
        public async Task AClaimsParentReferenceIsDeletedWithItsAuditRow()
        {
            var client = await _factory.CreateClient().SignedInAs("seed-admin@oblatec.example");
            // The reference row is written with raw SQL, so the API deletion below has a row to
            // remove.
            using (var adapter = _factory.Dam.CreateAdapter())
                adapter.ExecuteNonQuery("INSERT INTO App_Val_EntryRef (SortIndex, CreatedDate, CreatedUtc, CreatedBy, Version, ModifiedDate, ModifiedUtc, ModifiedBy, ChildID, ParentID) VALUES (0, '2026-01-01', '2026-01-01 00:00:00', 'USER', 0, '2026-01-01', '2026-01-01 00:00:00', 'USER', 'CLM00002', 'CLM00001')");

            // The delete must remove the row and write one audit row for it with AuditOp 'D'.
            Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("/api/sciqu/CLM00002/parent/CLM00001")).StatusCode);
            Assert.Equal(0L, Convert.ToInt64(_factory.Scalar("SELECT COUNT(*) FROM App_Val_EntryRef WHERE ChildID = @id", "@id", "CLM00002")));
            Assert.Equal(1L, Convert.ToInt64(_factory.Scalar("SELECT COUNT(*) FROM _Audit_App_Val_EntryRef WHERE ChildID = @id AND AuditOp = 'D'", "@id", "CLM00002")));

            // A second delete of the same pair returns 400, with an error array whose first code
            // is InvalidAssociationParam.
            var missing = await client.DeleteAsync("/api/sciqu/CLM00002/parent/CLM00001");
            Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
            Assert.Equal("InvalidAssociationParam", JArray.Parse(await missing.Content.ReadAsStringAsync())[0].Value<string>("code"));
        }
    }
}
