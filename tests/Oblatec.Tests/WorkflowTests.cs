/*
 * Integration tests of request submission, receipt, status changes and sample attribute merging,
 * run as different users through the shared factory and checked by reading stored rows through an
 * EF context from Dam. The Submit helper creates a fresh inbox as ADMIN, submits a request with a
 * note and a two-sample plate payload as USER2, and finds the new request by that inbox. Tests
 * that need an experiment or result set insert it directly through EF inside a ScopeAs block.
 * Status updates then go through StatusRepository, whose outcome depends on which user calls it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common;
using Oblatec.Core.DataAccess;
using Oblatec.Modules.DataUpload;
using Oblatec.Modules.PnS;
using Oblatec.Modules.StatusManagement;
using Oblatec.Modules.WFM;
using Xunit;

namespace Oblatec.Tests
{
    public class WorkflowTests : IClassFixture<OblatecFactory>
    {
        private readonly OblatecFactory _factory;

        public WorkflowTests(OblatecFactory factory)
        {
            _factory = factory;
            _factory.CreateClient();
        }


        /// <summary>
        /// Each call makes an inbox with a GUID name, so exactly one request matches the inbox
        /// lookup; the payload puts samples in wells A1 and B2 of the given plate.
        /// </summary>
        private string Submit(string plate)
        {
            var inbox = _factory.As("ADMIN", s => s.GetRequiredService<SaveEntitiesService>().Save(JObject.Parse(@"{ ""entities"": [ { ""eClass"": ""RequestInbox"", ""name"": ""Inbox " + Guid.NewGuid() + @""" } ] }"))[0].ID);
            _factory.As("USER2", s => s.GetRequiredService<ServiceSubmitRequest>().Execute(JObject.Parse(@"{ ""request"": { ""inboxID"": """ + inbox + @""", ""type"": ""Assay"", ""description"": ""pH panel"" },
                ""note"": ""urgent"", ""payload"": { ""samples"": [ { ""name"": ""A " + plate + @""", ""plate"": """ + plate + @""", ""well"": ""A1"" }, { ""name"": ""B " + plate + @""", ""plate"": """ + plate + @""", ""well"": ""B2"" } ] } }")));
            using var db = _factory.Dam.CreateEFContext();
            return db.Requests.Single(r => r.InboxID == inbox).ID;
        }

        [Fact]
        public void ASubmittedRequestCarriesItsNotePayloadPlateAndSamplesAndIsReceived()
        {
            var plateName = "Plate " + Guid.NewGuid();
            var request = Submit(plateName);

            using (var db = _factory.Dam.CreateEFContext())
            {
                Assert.Equal("Sent", db.Requests.Single(r => r.ID == request).Status);
                Assert.Equal("urgent", db.Notes.Single(n => n.SubjectID == request).Content);
                // The payload is reached through a cross-reference of type Payload from the
                // request to a collection, whose items are the sample IDs.
                var collection = db.XRefs.Single(x => x.FromID == request && x.Type == "Payload").ToID;
                var plate = db.Plates.Single(p => p.Name == plateName);
                var samples = db.CollItems.Where(c => c.CollectionID == collection).Select(c => c.EntityID).ToList();
                // Sample IDs come from the plate ID: drop its first character, prefix S, then add
                // the row letter and a two-digit column, so a plate "P123" gives "S123A01" and
                // "S123B02".
                Assert.Equal(new[] { "S" + plate.ID.Substring(1) + "A01", "S" + plate.ID.Substring(1) + "B02" }, samples.OrderBy(s => s));
                // Row B of well B2 is stored as PosRow 2.
                Assert.Equal(2, db.Samples.Single(s => s.ID == samples[1]).PosRow);
            }

            // A body whose only content is a payload, with no request section, is rejected.
            Assert.Throws<UserMessageException>(() => _factory.As("USER2", s => s.GetRequiredService<ServiceSubmitRequest>().Execute(JObject.Parse("{ \"payload\": {} }"))));

            // Marking the request received as USER sets its status and records USER as the
            // recipient.
            _factory.As("USER", s => s.GetRequiredService<ServiceMarkRequestReceived>().Execute(request));
            using (var db = _factory.Dam.CreateEFContext())
            {
                var received = db.Requests.Single(r => r.ID == request);
                Assert.Equal("Received", received.Status);
                Assert.Equal("USER", received.RecipientID);
            }
        }

        [Fact]
        public void TheRequestPayloadViewListsTheSubmittedSamples()
        {
            var request = Submit("Plate " + Guid.NewGuid());
            // The view lists payload entities per request with their class, so the two submitted
            // samples give 2.
            Assert.Equal(2L, Convert.ToInt64(_factory.Scalar("SELECT COUNT(*) FROM WFM_V_RequestPayload WHERE RequestID = @id AND EClass = 'Sample'", "@id", request)));
        }

        [Fact]
        public void OnlyTheScientistOfAResultSetMayApproveIt()
        {
            var resultSet = "RSST" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            using (_factory.ScopeAs("USER"))
            using (var db = _factory.Dam.CreateEFContext())
            {
                // ScientistID is USER2, which makes USER2 the only user whose approval should take
                // effect.
                db.ResultSets.Add(new ResultSet { ID = resultSet, Name = resultSet, OriginID = "S1", ScientistID = "USER2" });
                db.SaveChanges();
            }
            // Tries an approval as the given user and reads back the stored status; the test
            // expects a refused change to leave the status as it was rather than throw.
            string Approve(string user)
            {
                _factory.As(user, s => s.GetRequiredService<StatusRepository>().Update(JArray.Parse(@"[ { ""id"": """ + resultSet + @""", ""eClass"": ""ResultSet"", ""newStatus"": ""Approved"" } ]")));
                using var db = _factory.Dam.CreateEFContext();
                return db.ResultSets.Single(r => r.ID == resultSet).Status;
            }

            Assert.Equal("Initial", Approve("USER"));
            Assert.Equal("Approved", Approve("USER2"));
        }

        [Fact]
        public void RootSampleAttributesMergeIntoEveryDescendant()
        {
            // "#root" and "#child" are temporary IDs that later rows reference as parentID within
            // the same save; the returned IDs are read as root, child, grandchild.
            var ids = _factory.As("USER", s => s.GetRequiredService<SaveEntitiesService>().Save(JObject.Parse(@"{ ""entities"": [
                { ""eClass"": ""Sample"", ""id"": ""#root"", ""name"": ""Root " + Guid.NewGuid() + @""", ""format"": ""Tube"", ""attributes"": { ""keep"": 1 } },
                { ""eClass"": ""Sample"", ""id"": ""#child"", ""name"": ""Child " + Guid.NewGuid() + @""", ""format"": ""Tube"", ""parentID"": ""#root"" },
                { ""eClass"": ""Sample"", ""name"": ""Grandchild " + Guid.NewGuid() + @""", ""format"": ""Tube"", ""parentID"": ""#child"" } ] }")).Select(e => e.ID).ToList());

            _factory.As("USER", s => s.GetRequiredService<ServiceUpdateSampleHierarchy>().Execute(new List<ServiceUpdateSampleHierarchy.RootSample>
                { new ServiceUpdateSampleHierarchy.RootSample { ID = ids[0], Attributes = new Dictionary<string, object> { { "unit", "mg/ml" } } } }));

            using var db = _factory.Dam.CreateEFContext();
            var samples = db.Samples.Where(x => ids.Contains(x.ID)).ToList();
            // The root's unit reaches all three generations, and the root's existing "keep"
            // attribute survives the merge.
            Assert.All(samples, x => Assert.Equal("mg/ml", JObject.Parse(x.Attributes).Value<string>("unit")));
            Assert.Equal(1, JObject.Parse(samples.Single(x => x.ID == ids[0]).Attributes).Value<int>("keep"));

            // When both the root and the child are given, the child's own unit wins for itself and
            // for the grandchild: g/l, ug/ml, ug/ml.
            _factory.As("USER", s => s.GetRequiredService<ServiceUpdateSampleHierarchy>().Execute(new List<ServiceUpdateSampleHierarchy.RootSample>
                { new ServiceUpdateSampleHierarchy.RootSample { ID = ids[0], Attributes = new Dictionary<string, object> { { "unit", "g/l" } } },
                  new ServiceUpdateSampleHierarchy.RootSample { ID = ids[1], Attributes = new Dictionary<string, object> { { "unit", "ug/ml" } } } }));
            using var again = _factory.Dam.CreateEFContext();
            var units = again.Samples.Where(x => ids.Contains(x.ID)).ToDictionary(x => x.ID, x => JObject.Parse(x.Attributes).Value<string>("unit"));
            Assert.Equal(new[] { "g/l", "ug/ml", "ug/ml" }, ids.Select(id => units[id]));
        }

        [Fact]
        public void StatusChangesFollowTheStrategyAndCascadeFromTheRequest()
        {
            var request = Submit("Plate " + Guid.NewGuid());
            var allowed = _factory.As("USER", s => s.GetRequiredService<StatusRepository>().GetAllowedStatuses("Request", request));
            // A newly sent request offers these statuses in this order.
            Assert.Equal(new[] { "Canceled", "Sent", "Received", "Planned", "InProgress", "Pending", "Approved", "Completed" }, allowed);

            var experiment = "EXPST" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            using (_factory.ScopeAs("USER"))
            using (var db2 = _factory.Dam.CreateEFContext())
            {
                db2.Experiments.Add(new Experiment { ID = experiment, Name = experiment, ScientistID = "USER2", AnalystID = "USER" });
                db2.SaveChanges();
            }

            // Both changes go in one call as USER: the experiment approval has no effect because
            // USER2 is its scientist, while the request moves to Completed.
            _factory.As("USER", s => s.GetRequiredService<StatusRepository>().Update(JArray.Parse(@"[ { ""id"": """ + request + @""", ""eClass"": ""Request"", ""newStatus"": ""Completed"" },
                { ""id"": """ + experiment + @""", ""eClass"": ""Experiment"", ""newStatus"": ""Approved"" } ]")));
            using var db = _factory.Dam.CreateEFContext();
            Assert.Equal("Initial", db.Experiments.Single(e => e.ID == experiment).Status);
            Assert.Equal("Completed", db.Requests.Single(r => r.ID == request).Status);
            // The request's payload collection is found again to check that Completed carried over
            // to each of its samples.
            var collection = db.XRefs.Single(x => x.FromID == request).ToID;
            var samples = db.CollItems.Where(c => c.CollectionID == collection).Select(c => c.EntityID).ToList();
            Assert.All(db.Samples.Where(x => samples.Contains(x.ID)).ToList(), x => Assert.Equal("Completed", x.Status));
        }
    }
}
