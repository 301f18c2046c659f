/*
 * Tests the dataset query runner, the entity-index and free-text searches, and the OData services
 * against data that the constructor saves for each test. That data is one plate and one sample in
 * its first well with a note, all named with a random suffix. Dataset runs a JSON array of queries
 * in a scope for a given user and returns a dictionary. Each key is a query's collection or entity
 * name, and its value is a List<DynamicEntity> or a single DynamicEntity. The tests cover note
 * expansion, limiting results to a department, null handling in filter operators, filters across
 * the PlateParent association, subqueries and xref starting points, refusal of unknown field
 * names, and OData metadata, JSON and Atom output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.OData;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Modules.DataUpload;
using Xunit;

namespace Oblatec.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the constructor saves a new plate and sample
    /// every time, while the factory and its database are shared by all tests of the class.
    /// </summary>
    public class QueryTests : IClassFixture<OblatecFactory>
    {
        private readonly OblatecFactory _factory;
        private readonly string _plate;
        /// <summary>
        /// "Qsample" is seven characters and six hex characters follow, e.g. Qsample3f9a1c;
        /// ANamePrefixFindsTheSample searches by the first eight, Qsample3.
        /// </summary>
        private readonly string _name = "Qsample" + Guid.NewGuid().ToString("N").Substring(0, 6);

        public QueryTests(OblatecFactory factory)
        {
            _factory = factory;
            _factory.CreateClient();
            using var scope = _factory.ScopeAs("USER");
            // "#p" is an alias within the batch: the sample's plateID points to it, and the save
            // replaces it with the plate's generated ID.
            var saved = scope.ServiceProvider.GetRequiredService<SaveEntitiesService>().Save(JObject.Parse(@"{ ""entities"": [
                { ""eClass"": ""Plate"", ""id"": ""#p"", ""name"": ""Plate " + _name + @""", ""format"": ""Plate"", ""nRows"": 8, ""nCols"": 12 },
                { ""eClass"": ""Sample"", ""name"": """ + _name + @""", ""plateID"": ""#p"", ""format"": ""Well"", ""posRow"": 1, ""posCol"": 1, ""notes"": [ { ""content"": ""noted"" } ] } ] }"));
            // The plate's real ID is only known after the save, so it is picked from the returned
            // list by eClass and used by the filters in the tests.
            _plate = saved.First(e => e.Value<string>("eClass") == "Plate").ID;
        }

        private Dictionary<string, object> Dataset(string user, string queries)
        {
            using var scope = _factory.ScopeAs(user);
            return scope.ServiceProvider.GetRequiredService<DatasetQueryRunner>().Execute(JArray.Parse(queries));
        }

        [Fact]
        public void TheSamplesOfAPlateComeWithTheirNotesAndOnlyForTheirDepartment()
        {
            var query = @"[ { ""collection"": ""samples"", ""eClass"": ""Sample"", ""expand"": [ ""notes"" ], ""filters"": [ { ""field"": ""plateID"", ""value"": """ + _plate + @""" } ] } ]";
            // The collection name "samples" becomes the result key, and a collection query returns
            // a List<DynamicEntity>.
            var samples = (List<DynamicEntity>)Dataset("USER", query)["samples"];
            Assert.Equal(_name, samples.Single().Value<string>("name"));
            // The expanded notes are serialised to JSON text, so a substring check is enough to
            // find the note's content.
            Assert.Contains("noted", JArray.FromObject(samples.Single()["notes"]).ToString());

            var users = _factory.Services.GetRequiredService<IOblatecUserManager>();
            // LAB2USER is created only when it is missing, so later test runs reuse it instead of
            // creating it twice.
            if (users.Find("LAB2USER") == null)
                users.Create(new User { ID = "LAB2USER", Name = "Lab Two", DepartmentID = "LAB2", IsActive = true, Email = "lab2@oblatec.example" });
            // The same query run by a user of department LAB2 must find nothing, because the
            // sample was saved by USER and results are limited to the caller's department.
            Assert.Empty((List<DynamicEntity>)Dataset("LAB2USER", query)["samples"]);
        }

        [Fact]
        public void ANamePrefixFindsTheSample()
        {
            using var scope = _factory.ScopeAs("USER");
            using var adapter = _factory.Dam.CreateAdapter();
            // With _name Qsample3f9a1c the search text is Qsample3, a prefix, which must still
            // find the full name with EClass Sample.
            var rows = adapter.ExecuteEntityIndexQuery(_name.Substring(0, 8)).Rows;
            Assert.Contains(rows, r => r.Value<string>("Name") == _name && r.Value<string>("EClass") == "Sample");
        }

        [Fact]
        public void AFreeTextHitIsLabelledWithItsClass()
        {
            using var scope = _factory.ScopeAs("USER");
            using var adapter = _factory.Dam.CreateAdapter();
            // The plate's name "Plate " + _name also contains the search text, so hits whose
            // SubjectID is the plate are excluded, and exactly one hit, of class Sample, must
            // remain.
            Assert.Equal("Sample", adapter.FreeTextSearchQuery(_name).Single(r => r.SubjectID != _plate).SubjectClass);
        }

        [Fact]
        public void NullsInFiltersMatchAsTheirOperatorsSay()
        {
            // This extra sample has no plate, so the plateID filter that Count always adds leaves
            // it out, and each count below can only be 0 or 1 for the sample on the test plate.
            using (var scope = _factory.ScopeAs("USER"))
                scope.ServiceProvider.GetRequiredService<SaveEntitiesService>().Save(JObject.Parse(@"{ ""entities"": [ { ""eClass"": ""Sample"", ""name"": ""Loose " + _name + @""", ""format"": ""Tube"" } ] }"));
            // Count joins the plate filter and the given filter in one filter list and returns how
            // many samples match both.
            int Count(string filter) => ((List<DynamicEntity>)Dataset("USER", @"[ { ""collection"": ""samples"", ""eClass"": ""Sample"", ""filters"": [
                { ""field"": ""plateID"", ""value"": """ + _plate + @""" }, " + filter + " ] } ]")["samples"]).Count;

            // barcode is never set on the test sample, so it is null, and a values list that
            // contains null still matches it: 1.
            Assert.Equal(1, Count(@"{ ""field"": ""barcode"", ""values"": [ ""none"", null ] }"));
            // ne null keeps samples whose name is set, which the test sample's name is.
            Assert.Equal(1, Count(@"{ ""field"": ""name"", ""op"": ""ne"", ""value"": null }"));
            // not_in with null in its list must keep the sample, whose name is neither "other" nor
            // null.
            Assert.Equal(1, Count(@"{ ""field"": ""name"", ""op"": ""not_in"", ""values"": [ ""other"", null ] }"));
        }

        [Fact]
        public void AnEntityThatIsNotFoundIsNullAndItsExpandIsSkipped()
        {
            var result = Dataset("USER", @"[ { ""entity"": ""missing"", ""eClass"": ""Sample"", ""filters"": [ { ""field"": ""id"", ""value"": ""NOSUCHSAMPLE"" } ], ""expand"": [ ""notes"" ] } ]");
            // When no entity matches, the key still exists with a null value, and the notes expand
            // is skipped instead of failing on the missing entity.
            Assert.Null(result["missing"]);
        }

        [Fact]
        public void FiltersOnAnAssociatedTableAndItsSubQueryFindTheChildPlateAlsoThroughAnXRef()
        {
            List<DynamicEntity> Save(string json)
            {
                using var scope = _factory.ScopeAs("USER");
                return scope.ServiceProvider.GetRequiredService<SaveEntitiesService>().Save(JObject.Parse(@"{ ""entities"": " + json + " }"));
            }
            // "#c" lists "#a" in parents, which stores the PlateParent link that both filters
            // below follow.
            var plates = Save(@"[ { ""eClass"": ""Plate"", ""id"": ""#a"", ""name"": ""Parent " + _name + @""", ""format"": ""Plate"", ""nRows"": 8, ""nCols"": 12 },
                { ""eClass"": ""Plate"", ""id"": ""#c"", ""name"": ""Child " + _name + @""", ""format"": ""Plate"", ""nRows"": 8, ""nCols"": 12, ""parents"": [ ""#a"" ] } ]");
            var parent = plates.First(e => e.Value<string>("idAlias") == "#a").ID;
            var child = plates.First(e => e.Value<string>("idAlias") == "#c").ID;
            // This sample carries a Link xref to the child plate and serves as the "from" starting
            // point of the xref query below.
            var linking = Save(@"[ { ""eClass"": ""Sample"", ""name"": ""Linking " + _name + @""", ""format"": ""Tube"", ""xrefs"": [ { ""type"": ""Link"", ""toClass"": ""Plate"", ""toID"": """ + child + @""" } ] } ]").First(e => e.Value<string>("eClass") == "Sample").ID;

            // Two filters on the same association path: one must equal the parent's ID, the other
            // requires that a parent exists.
            var byParent = @"{ ""field"": ""PlateParent/ParentID"", ""value"": """ + parent + @""" }, { ""field"": ""PlateParent/ParentID"", ""op"": ""isnotnull"" }";
            // Starting from the linking sample's xref and filtering by parent, the single entity
            // returned must be the child plate.
            Assert.Equal(child, ((DynamicEntity)Dataset("USER", @"[ { ""entity"": ""child"", ""eClass"": ""Plate"", ""xref"": { ""from"": """ + linking + @""" }, ""filters"": [ " + byParent + " ] } ]")["child"]).ID);

            // The subquery selects PlateParent rows of the parent inside a groups array of filter
            // lists, and "id in" that result must return only the child.
            var bySubQuery = @"{ ""field"": ""id"", ""op"": ""in"", ""subQuery"": { ""eClass"": ""PlateParent"", ""groups"": [ [ { ""field"": ""parentID"", ""value"": """ + parent + @""" } ] ] } }";
            Assert.Equal(child, ((List<DynamicEntity>)Dataset("USER", @"[ { ""collection"": ""plates"", ""eClass"": ""Plate"", ""filters"": [ " + bySubQuery + " ] } ]")["plates"]).Single().ID);
        }

        [Fact]
        public void AnUnknownFieldInAnyFilterIsRefused()
        {
            // The first filter is valid, but the second field name is text with quotes and
            // parentheses; the whole query must be refused with a message saying the field was not
            // found.
            var error = Assert.Throws<UserMessageException>(() => Dataset("USER", @"[ { ""collection"": ""samples"", ""eClass"": ""Sample"", ""filters"": [
                { ""field"": ""plateID"", ""value"": ""x"" }, { ""field"": ""ID)>'' OR (1"", ""value"": ""x"" } ] } ]"));
            Assert.Contains("was not found", error.Message);
        }

        [Fact]
        public void ODataListsTheViewsAndServesAnEntitySetAsJsonAndAtom()
        {
            using var scope = _factory.ScopeAs("USER");
            var odata = scope.ServiceProvider.GetRequiredService<IODataService>();
            var metadata = odata.GetMetadataEDMX();
            // The generated EDMX must declare both the Entity and the Searchables sets.
            Assert.Contains("Name=\"Entity\"", metadata);
            Assert.Contains("Name=\"Searchables\"", metadata);

            // $filter on the unique name, $top 1 and $select ID,Name reduce the set to one row
            // that still carries Name.
            var query = new Dictionary<string, StringValues> { { "$filter", "Name eq '" + _name + "'" }, { "$top", "1" }, { "$select", "ID,Name" } };
            var set = odata.GetEntitySet("Entity", query);
            Assert.Equal(_name, ((IEnumerable<DynamicEntity>)set.Value).Single().Value<string>("Name"));

            // $select is removed before the Atom call, and the feed must contain a feed element
            // and the sample's name.
            query.Remove("$select");
            var atom = scope.ServiceProvider.GetRequiredService<ODataV3Service>().GetEntitySetAtomFeed("http://localhost", "Entity", query);
            Assert.Contains(_name, atom);
            Assert.Contains("<feed", atom);

            // A $filter with only a field name, and no operator or value, is refused with
            // UserMessageException.
            Assert.Throws<UserMessageException>(() => odata.GetEntitySet("Entity", new Dictionary<string, StringValues> { { "$filter", "Name" } }));
        }
    }
}
