/*
 * Drives SaveEntitiesService with JSON batches and checks what was stored through the returned
 * list, FetchEntity and raw SQL scalars on the factory. Inside a batch, new entities can refer to
 * each other by IDs beginning with #; the save replaces them with generated IDs and reports each
 * original alias in idAlias. The tests cover creation and versioned updates, notes and audit
 * events nested in an entity, data-URL images turned into stored files, mentions turned into
 * Mention xrefs that survive edits, automatic experiment names, result-value groups and their
 * audit trail, approval by signature PIN, name lookups, a child sample inheriting from its parent,
 * and refusal of an entity without eClass.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common;
using Oblatec.Modules.DataUpload;
using Xunit;

namespace Oblatec.Tests
{
    /// <summary>
    /// The factory and its database are shared by this class's tests, so names that must be unique
    /// carry a new GUID and each test makes its own projects.
    /// </summary>
    public class SaveEntitiesTests : IClassFixture<OblatecFactory>
    {
        private readonly OblatecFactory _factory;

        public SaveEntitiesTests(OblatecFactory factory)
        {
            _factory = factory;
            // The returned client is not used; only the call is made before any scope is opened.
            _factory.CreateClient();
        }

        private JArray Save(string json, string user = "USER")
        {
            // The save runs in a scope acting as the given user, USER unless stated, which is the
            // user later seen as createdBy.
            using var scope = _factory.ScopeAs(user);
            var saved = scope.ServiceProvider.GetRequiredService<SaveEntitiesService>().Save(JObject.Parse(json));
            // The result is converted to a JArray so that tests can read fields such as ID and
            // idAlias with Value<T>.
            return JArray.FromObject(saved);
        }

        private JObject Fetch(string id, string eClass, string user = "USER")
        {
            using var scope = _factory.ScopeAs(user);
            using var adapter = _factory.Dam.CreateAdapter();
            // The fetch also runs in the user's scope, and the entity is converted to a JObject
            // for field access.
            return JObject.FromObject(adapter.FetchEntity(id, eClass, true));
        }


        /// <summary>
        /// A project owned by the user, so that the user may write entities of it.
        /// </summary>
        private string Project(string user = "USER")
        {
            // The project is saved as ADMIN but with userID set to the given user; its generated
            // ID is read from the first returned entity.
            var project = Save(@"{ ""entities"": [ { ""eClass"": ""Project"", ""name"": ""Project " + Guid.NewGuid() + @""", ""userID"": """ + user + @""" } ] }", "ADMIN");
            return project[0].Value<string>("ID");
        }

        [Fact]
        public void ABatchWithAliasesNotesAndAuditEventsSavesAndUpdatesByVersion()
        {
            var project = Project();
            // One batch creates a plate, two wells on it and an experiment; the samples refer to
            // the plate as "#p1", and the experiment carries a nested audit event while the first
            // sample carries a nested note.
            var saved = Save(@"{ ""entities"": [
                { ""eClass"": ""Plate"", ""id"": ""#p1"", ""name"": ""Plate A"", ""format"": ""Plate"", ""nRows"": 8, ""nCols"": 12 },
                { ""eClass"": ""Sample"", ""id"": ""#s1"", ""name"": ""Sample A1"", ""plateID"": ""#p1"", ""format"": ""Well"", ""posRow"": 1, ""posCol"": 1,
                  ""notes"": [ { ""content"": ""drawn 09:00"" } ] },
                { ""eClass"": ""Sample"", ""id"": ""#s2"", ""name"": ""Sample A2"", ""plateID"": ""#p1"", ""format"": ""Well"", ""posRow"": 1, ""posCol"": 2 },
                { ""eClass"": ""Experiment"", ""id"": ""#e1"", ""name"": ""Experiment A"", ""projectIDs"": [ """ + project + @""" ], ""auditEvents"": [ { ""report"": ""started"" } ] }
            ] }");

            // Each alias is mapped back to its generated ID through the idAlias field of the
            // returned entities.
            var plate = saved.First(e => e.Value<string>("idAlias") == "#p1").Value<string>("ID");
            var sample = saved.First(e => e.Value<string>("idAlias") == "#s1").Value<string>("ID");
            var experiment = saved.First(e => e.Value<string>("idAlias") == "#e1").Value<string>("ID");
            // A well's ID is derived from its plate: the plate ID's first character is replaced by
            // S, then the row letter and two-digit column follow, so a plate X123 with row 1,
            // column 1 gives S123A01.
            Assert.Equal("S" + plate.Substring(1) + "A01", sample);
            var fetched = Fetch(sample, "Sample");
            // Either key casing is accepted, and the creator must be the scope's user.
            Assert.Equal("USER", fetched.Value<string>("createdBy") ?? fetched.Value<string>("CreatedBy"));
            // The nested note and audit event are stored as rows of their own tables, linked
            // through SubjectClass and SubjectID.
            Assert.Equal("drawn 09:00", _factory.Scalar("SELECT Content FROM Core_Note WHERE SubjectClass = 'Sample' AND SubjectID = @id", "@id", sample));
            Assert.Equal("started", _factory.Scalar("SELECT Report FROM Log_AuditEvent WHERE SubjectClass = 'Experiment' AND SubjectID = @id", "@id", experiment));

            // The update sends the fetched version and succeeds; a second save that still sends
            // that old version must then fail with OptimisticConcurrencyFailure, because the first
            // update changed the stored version.
            var version = Fetch(experiment, "Experiment").Value<int>("version");
            Save(@"{ ""entities"": [ { ""eClass"": ""Experiment"", ""id"": """ + experiment + @""", ""version"": " + version + @", ""status"": ""InProgress"" } ] }");
            Assert.Equal("InProgress", Fetch(experiment, "Experiment").Value<string>("status"));
            var stale = Assert.Throws<UserMessageException>(() => Save(@"{ ""entities"": [ { ""eClass"": ""Experiment"", ""id"": """ + experiment + @""", ""version"": " + version + @", ""status"": ""Planned"" } ] }"));
            Assert.Equal(ErrorCode.OptimisticConcurrencyFailure, stale.Code);
        }

        /// <summary>
        /// Base64 image data, used as an inline data: URL in the HTML of the image tests.
        /// </summary>
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";

        [Fact]
        public void AnImageInsideHtmlBecomesAFileThatTheFieldLinks()
        {
            var png = Png;
            // The image is embedded in the note's HTML as a data:image/png URL.
            var saved = Save(@"{ ""entities"": [ { ""eClass"": ""Note"", ""name"": ""Note with image"", ""subjectClass"": ""Project"", ""subjectID"": """ + Project() + @""",
                ""content"": ""<p>see <img src=\""data:image/png;base64," + png + @"\""></p>"" } ] }");

            var content = (string)_factory.Scalar("SELECT Content FROM Core_Note WHERE ID = @id", "@id", saved.First(e => e.Value<string>("eClass") == "Note").Value<string>("ID"));
            // The stored HTML must link the file as /api/file/ followed by its ID, and the run of
            // word characters after that path is taken as the file ID.
            var fileID = System.Text.RegularExpressions.Regex.Match(content, "/api/file/(\\w+)").Groups[1].Value;
            // The base64 data must not stay in the stored content.
            Assert.DoesNotContain("base64", content);
            using var scope = _factory.ScopeAs("USER");
            // A FileManager built from a new EF context, the configured file storage and the
            // factory's data access manager reads the stored file back by its ID.
            var file = new Oblatec.Modules.Files.FileManager(_factory.Dam.CreateEFContext(), scope.ServiceProvider.GetRequiredService<Oblatec.Core.Settings.OblatecSettings>().FileStorage, _factory.Dam).Get(fileID);
            // The stored bytes must equal the decoded data URL, and the media type must match the
            // data URL's image/png.
            Assert.Equal(Convert.FromBase64String(png), file.Content);
            Assert.Equal("image/png", file.MediaType);
        }

        [Fact]
        public void AnImageAndAMentionInOneHtmlFieldAreBothKept()
        {
            // In one batch, the note holds both a data-URL image and a mention of "Sample:#s1";
            // the mention's alias must resolve to the sample saved in the same batch.
            var saved = Save(@"{ ""entities"": [ { ""eClass"": ""Sample"", ""id"": ""#s1"", ""name"": ""Mentioned " + Guid.NewGuid() + @""", ""format"": ""Tube"" },
                { ""eClass"": ""Note"", ""id"": ""#n"", ""name"": ""Note " + Guid.NewGuid() + @""", ""subjectClass"": ""Project"", ""subjectID"": """ + Project() + @""",
                  ""content"": ""<p><img src=\""data:image/png;base64," + Png + @"\""> see <a data-entity=\""Sample:#s1\"">S</a></p>"" } ] }");
            var note = saved.First(e => e.Value<string>("idAlias") == "#n").Value<string>("ID");
            var sample = saved.First(e => e.Value<string>("idAlias") == "#s1").Value<string>("ID");

            var content = (string)_factory.Scalar("SELECT Content FROM Core_Note WHERE ID = @id", "@id", note);
            var file = (string)_factory.Scalar("SELECT ID FROM Core_File WHERE SubjectID = @id", "@id", note);
            // Both rewrites must be in the stored HTML: the link to the file saved for the note
            // and an xref attribute for the sample.
            Assert.Contains("/api/file/" + file, content);
            Assert.Contains("xref=\"Sample:", content);
            // Exactly one file row may belong to the note or have a name beginning with #imgFile,
            // so the image is stored once and no other row with such a name remains.
            Assert.Equal(1L, Convert.ToInt64(_factory.Scalar("SELECT COUNT(*) FROM Core_File WHERE SubjectID = @id OR Name LIKE '#imgFile%'", "@id", note)));
            // The mention is also stored as a Core_XRef of type Mention from the note to the
            // sample.
            Assert.Equal(sample, _factory.Scalar("SELECT ToID FROM Core_XRef WHERE FromID = @id AND Type = 'Mention'", "@id", note));

            // The stored HTML is edited and saved again with the current version;
            // JsonConvert.ToString quotes and escapes it for the JSON, and the Mention xref must
            // still point to the sample afterwards.
            Save(@"{ ""entities"": [ { ""eClass"": ""Note"", ""id"": """ + note + @""", ""version"": " + Fetch(note, "Note").Value<int>("version") + @", ""content"": " + Newtonsoft.Json.JsonConvert.ToString(content.Replace(" see ", " look at ")) + " } ] }");
            Assert.Equal(sample, _factory.Scalar("SELECT ToID FROM Core_XRef WHERE FromID = @id AND Type = 'Mention'", "@id", note));
        }

        [Fact]
        public void AMentionAfterALineBreakIsCreatedAndKeptWhenTheNoteIsEdited()
        {
            var sample = Save(@"{ ""entities"": [ { ""eClass"": ""Sample"", ""name"": ""Mentioned " + Guid.NewGuid() + @""", ""format"": ""Tube"" } ] }")[0].Value<string>("ID");
            // The mention is in a second paragraph after a newline, which must not stop it from
            // being found.
            var note = Save(@"{ ""entities"": [ { ""eClass"": ""Note"", ""name"": ""Note " + Guid.NewGuid() + @""", ""subjectClass"": ""Project"", ""subjectID"": """ + Project() + @""",
                ""content"": ""<p>first</p>\n<p>see <a data-entity=\""Sample:" + sample + @"\"">S</a></p>"" } ] }")[0].Value<string>("ID");
            string Mentioned() => (string)_factory.Scalar("SELECT ToID FROM Core_XRef WHERE FromID = @id AND Type = 'Mention'", "@id", note);
            Assert.Equal(sample, Mentioned());

            var content = (string)_factory.Scalar("SELECT Content FROM Core_Note WHERE ID = @id", "@id", note);
            Save(@"{ ""entities"": [ { ""eClass"": ""Note"", ""id"": """ + note + @""", ""version"": " + Fetch(note, "Note").Value<int>("version") + @", ""content"": " + Newtonsoft.Json.JsonConvert.ToString(content.Replace("first", "edited")) + " } ] }");
            // The edit must reach the stored content, and the Mention xref must still be there
            // after the resave.
            Assert.StartsWith("<p>edited</p>", (string)_factory.Scalar("SELECT Content FROM Core_Note WHERE ID = @id", "@id", note));
            Assert.Equal(sample, Mentioned());
        }

        [Fact]
        public void AutomaticExperimentNamesSkipEveryNumberInUse()
        {
            var project = Project("USER2");
            // Automatic names have the form EXP-USER2-YY-NNN, where YY is the current year modulo
            // 100 written with two digits.
            var prefix = "EXP-USER2-" + (DateTime.Today.Year % 100).ToString("00") + "-";
            string Experiment(string name) => @"{ ""eClass"": ""Experiment"", ""name"": """ + name + @""", ""projectIDs"": [ """ + project + @""" ] }";
            // Numbers 001 and 004 are taken before any name is generated.
            Save(@"{ ""entities"": [ " + Experiment(prefix + "001") + ", " + Experiment(prefix + "004") + " ] }", "USER2");

            // Two "!auto" names in one batch must each get a number that is not in use, so the
            // prefix then matches four distinct names: 001, 004 and the two new ones.
            Save(@"{ ""entities"": [ " + Experiment("!auto") + ", " + Experiment("!auto") + " ] }", "USER2");
            Assert.Equal(4L, Convert.ToInt64(_factory.Scalar("SELECT COUNT(DISTINCT Name) FROM WFM_Experiment WHERE Name LIKE @prefix", "@prefix", prefix + "%")));
        }

        [Fact]
        public void ChangedResultValuesAreRecordedAsResultValuesInTheExperimentsAuditTrail()
        {
            var project = Project();
            // By alias, the result value points to the result set, the set to the step through
            // originID, and the step to the experiment.
            var saved = Save(@"{ ""entities"": [
                { ""eClass"": ""Experiment"", ""id"": ""#e"", ""name"": ""Audited " + Guid.NewGuid() + @""", ""projectIDs"": [ """ + project + @""" ] },
                { ""eClass"": ""Step"", ""id"": ""#st"", ""name"": ""Step " + Guid.NewGuid() + @""", ""experimentID"": ""#e"" },
                { ""eClass"": ""ResultSet"", ""id"": ""#rs"", ""name"": ""Results " + Guid.NewGuid() + @""", ""originID"": ""#st"", ""latestGroup"": 0, ""published"": false, ""approved"": false, ""projectIDs"": [ """ + project + @""" ] },
                { ""eClass"": ""ResultValue"", ""resultSetID"": ""#rs"", ""subjectID"": ""S1"", ""subjectClass"": ""Sample"", ""type"": ""pH"", ""valueText"": ""7"" } ] }");
            var experiment = saved.First(e => e.Value<string>("idAlias") == "#e").Value<string>("ID");
            // The experiment's audit view must hold one ResultValue record, reached through the
            // result set and the step.
            Assert.Equal(1L, Convert.ToInt64(_factory.Scalar("SELECT COUNT(*) FROM Audit_V_AuditExperiment WHERE ExperimentID = @id AND Record = 'ResultValue'", "@id", experiment)));
        }

        [Fact]
        public void ANewResultSetTakesGroupOneAndItsNextBatchOfValuesGroupTwo()
        {
            string Value(string resultSet) => @"{ ""eClass"": ""ResultValue"", ""resultSetID"": """ + resultSet + @""", ""subjectID"": ""S1"", ""subjectClass"": ""Sample"", ""type"": ""pH"", ""valueText"": ""7"" }";
            // The result set is sent with latestGroup 0 together with one value in the same batch.
            var saved = Save(@"{ ""entities"": [ { ""eClass"": ""ResultSet"", ""id"": ""#rs"", ""name"": ""Results " + Guid.NewGuid() + @""", ""originID"": ""S1"", ""latestGroup"": 0, ""published"": false, ""approved"": false, ""projectIDs"": [ """ + Project() + @""" ] },
                " + Value("#rs") + " ] }");
            var resultSet = saved.First(e => e.Value<string>("idAlias") == "#rs").Value<string>("ID");
            // After the first batch the stored LatestGroup is 1, not the 0 that was sent.
            Assert.Equal(1L, Convert.ToInt64(_factory.Scalar("SELECT LatestGroup FROM Assay_ResultSet WHERE ID = @id", "@id", resultSet)));

            Save(@"{ ""entities"": [ " + Value(resultSet) + " ] }");
            // A later batch with one more value raises LatestGroup to 2, and both values are kept.
            Assert.Equal(2L, Convert.ToInt64(_factory.Scalar("SELECT LatestGroup FROM Assay_ResultSet WHERE ID = @id", "@id", resultSet)));
            Assert.Equal(2L, Convert.ToInt64(_factory.Scalar("SELECT COUNT(*) FROM Assay_ResultValue WHERE ResultSetID = @id", "@id", resultSet)));
        }

        [Fact]
        public void AnApprovalIsCompletedOnlyWithAValidSignatureCode()
        {
            var approval = Save(@"{ ""entities"": [ { ""eClass"": ""Approval"", ""name"": ""Approval " + Guid.NewGuid() + @""", ""status"": ""Pending"" } ] }")[0].Value<string>("ID");
            // Complete builds an update to Completed with a signature code and the Approver role;
            // version 0 also works for the final save, because none of the refused saves changed
            // the stored row.
            string Complete(string code) => @"{ ""entities"": [ { ""eClass"": ""Approval"", ""id"": """ + approval + @""", ""version"": 0, ""status"": ""Completed"", ""signature"": { ""code"": """ + code + @""", ""role"": ""Approver"" } } ] }";

            // A wrong code is refused with InvalidPasswordProvided.
            var wrong = Assert.Throws<UserMessageException>(() => Save(Complete("000000")));
            Assert.Equal(ErrorCode.InvalidPasswordProvided, wrong.Code);
            // Completing with no signature at all is refused too.
            Assert.Throws<UserMessageException>(() => Save(@"{ ""entities"": [ { ""eClass"": ""Approval"", ""id"": """ + approval + @""", ""version"": 0, ""status"": ""Completed"" } ] }"));
            // The capitalised Status key must also be refused without a signature, so the check
            // does not depend on the key's casing.
            Assert.Throws<UserMessageException>(() => Save(@"{ ""entities"": [ { ""eClass"": ""Approval"", ""id"": """ + approval + @""", ""version"": 0, ""Status"": ""Completed"" } ] }"));

            string pin;
            // The PIN is taken from the authenticator for USER, the same user the save runs as.
            using (var scope = _factory.ScopeAs("USER"))
                pin = scope.ServiceProvider.GetRequiredService<Oblatec.Core.Common.Interfaces.IAuthenticator>().GetPIN("USER");
            Save(Complete(pin));
            Assert.Equal("Completed", Fetch(approval, "Approval").Value<string>("status"));
            // The successful completion stores exactly one signature row for the approval.
            Assert.Equal(1L, Convert.ToInt64(_factory.Scalar("SELECT COUNT(*) FROM WFM_ApprovalSignature WHERE ApprovalID = @id", "@id", approval)));
        }

        [Fact]
        public void NameLookupsOfOneRowResolveForEveryEntity()
        {
            // Six upper-case hex characters make the explicit sample IDs and names unique for each
            // run.
            var tag = Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            // Both departmentID values begin with ?, and both rows are expected to be stored with
            // SCIF, so the lookup must resolve for every entity of the batch and not just the
            // first.
            Save(@"{ ""entities"": [
                { ""eClass"": ""Sample"", ""id"": ""SL1" + tag + @""", ""name"": ""Lookup1 " + tag + @""", ""format"": ""Tube"", ""departmentID"": ""?Oblatec"" },
                { ""eClass"": ""Sample"", ""id"": ""SL2" + tag + @""", ""name"": ""Lookup2 " + tag + @""", ""format"": ""Tube"", ""departmentID"": ""?Oblatec"" } ] }");
            Assert.Equal("SCIF", _factory.Scalar("SELECT DepartmentID FROM PnS_Sample WHERE ID = @id", "@id", "SL1" + tag));
            Assert.Equal("SCIF", _factory.Scalar("SELECT DepartmentID FROM PnS_Sample WHERE ID = @id", "@id", "SL2" + tag));
        }

        [Fact]
        public void AChildSampleWithoutANameTakesItsParentsNameAndContent()
        {
            // The tube has no name and no content of its own, only parentID "#s1", which points to
            // the well saved in the same batch.
            var saved = Save(@"{ ""entities"": [
                { ""eClass"": ""Plate"", ""id"": ""#p1"", ""name"": ""Child plate " + Guid.NewGuid() + @""", ""format"": ""Plate"", ""nRows"": 8, ""nCols"": 12 },
                { ""eClass"": ""Sample"", ""id"": ""#s1"", ""name"": ""Parent well A01"", ""plateID"": ""#p1"", ""format"": ""Well"", ""posRow"": 1, ""posCol"": 1, ""content"": ""Serum"" },
                { ""eClass"": ""Sample"", ""id"": ""#s3"", ""format"": ""Tube"", ""parentID"": ""#s1"", ""posRow"": 0, ""posCol"": 0 } ] }");
            var well = saved.First(e => e.Value<string>("idAlias") == "#s1").Value<string>("ID");
            var tube = saved.First(e => e.Value<string>("idAlias") == "#s3").Value<string>("ID");
            // The well keeps the name it was given.
            Assert.Equal("Parent well A01", _factory.Scalar("SELECT Name FROM PnS_Sample WHERE ID = @id", "@id", well));
            // The tube's name and content are copied from its parent well.
            Assert.Equal("Parent well A01", _factory.Scalar("SELECT Name FROM PnS_Sample WHERE ID = @id", "@id", tube));
            Assert.Equal("Serum", _factory.Scalar("SELECT Content FROM PnS_Sample WHERE ID = @id", "@id", tube));
        }

        [Fact]
        public void AnEntityWithoutEClassIsRefused()
        {
            // An entity with no eClass is refused with the BadData code.
            var error = Assert.Throws<UserMessageException>(() => Save(@"{ ""entities"": [ { ""name"": ""x"" } ] }"));
            Assert.Equal(ErrorCode.BadData, error.Code);
        }
    }
}
