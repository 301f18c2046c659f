/*
 * Integration tests that drive the storage and sync services as named users through the shared
 * factory's As calls, then check results through returned entities or raw SQL run on an adapter
 * from the factory's Dam. Check-in writes a sample's LocationID and transaction items, and
 * check-out clears that LocationID. On the sync side, entities are exported from one database to a
 * local file and read back into a second factory's database. Every name gets a random suffix
 * because all tests in the class share one fixture database, so rows left by earlier tests stay
 * visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Modules.DataUpload;
using Oblatec.Modules.Managers;
using Oblatec.Modules.Storage;
using Xunit;

namespace Oblatec.Tests
{
    /// <summary>
    /// One OblatecFactory instance serves every test in this class, so data written by one test is
    /// still present in the next.
    /// </summary>
    public class StorageAndSyncTests : IClassFixture<OblatecFactory>
    {
        private readonly OblatecFactory _factory;

        public StorageAndSyncTests(OblatecFactory factory)
        {
            _factory = factory;
            // Called before any As or Dam use; the sync test repeats the same call on its own
            // second factory before using it.
            _factory.CreateClient();
        }


        /// <summary>
        /// Builds the smallest entity CheckIn and CheckOut are given here: a Sample class tag and
        /// the sample's ID.
        /// </summary>
        private static DynamicEntity Item(string id) => new DynamicEntity { { "eClass", "Sample" }, { "id", id } };

        [Fact]
        public void SamplesAreCheckedIntoALocationAndOutAgainWithinItsCapacity()
        {
            // The first six hex characters of a GUID keep the freezer, shelf and sample names from
            // clashing with rows from other tests.
            var tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            var freezer = _factory.As("USER", s => s.GetRequiredService<StorageManager>().Insert(new[] { new DynamicEntity { { "name", "Freezer" + tag } } })).Single().ID;
            // The shelf is placed under the freezer through locationID and given capacity 2, so
            // only two of the three samples fit.
            var shelf = _factory.As("USER", s => s.GetRequiredService<StorageManager>().Insert(new[] { new DynamicEntity { { "name", "Shelf" + tag }, { "locationID", freezer }, { "capacity", 2 } } })).Single().ID;
            var samples = _factory.As("USER", s => s.GetRequiredService<SaveEntitiesService>().Save(JObject.Parse(@"{ ""entities"": [
                { ""eClass"": ""Sample"", ""name"": ""S1" + tag + @""", ""format"": ""Tube"" }, { ""eClass"": ""Sample"", ""name"": ""S2" + tag + @""", ""format"": ""Tube"" },
                { ""eClass"": ""Sample"", ""name"": ""S3" + tag + @""", ""format"": ""Tube"" } ] }")).Select(e => e.ID).ToList());

            var location = _factory.As("USER", s => s.GetRequiredService<StorageManager>().Get(shelf));
            // The display name joins parent and child names with " > ", and an empty shelf reports
            // its full capacity of 2 as available.
            Assert.Equal("Freezer" + tag + " > Shelf" + tag, location.Value<string>("displayName"));
            Assert.Equal(2, location.Value<int>("available"));

            _factory.As("USER", s => s.GetRequiredService<StorageManager>().CheckIn(shelf, new[] { Item(samples[0]), Item(samples[1]) }));
            using (var adapter = _factory.Dam.CreateAdapter())
            {
                // Check-in writes the shelf ID into the sample's LocationID and records one
                // transaction item per sample, so two samples give a count of 2.
                Assert.Equal(shelf, adapter.ExecuteScalar("SELECT LocationID FROM PnS_Sample WHERE ID = @id", "@id", samples[0]));
                Assert.Equal(2L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM PnS_StorageTcnItem i JOIN PnS_StorageTransaction t ON t.ID = i.TransactionID WHERE t.LocationID = @id AND t.Type = 'CheckIn'", "@id", shelf)));
            }
            // Two checked-in samples against capacity 2 leave 2 - 2 = 0 available.
            Assert.Equal(0, _factory.As("USER", s => s.GetRequiredService<StorageManager>().Get(shelf)).Value<int>("available"));

            // A third sample on the full shelf is refused with GenericValidation, while an unknown
            // location ID is refused with a different code.
            var full = Assert.Throws<UserMessageException>(() => _factory.As("USER", s => s.GetRequiredService<StorageManager>().CheckIn(shelf, new[] { Item(samples[2]) })));
            Assert.Equal(ErrorCode.GenericValidation, full.Code);
            var unknown = Assert.Throws<UserMessageException>(() => _factory.As("USER", s => s.GetRequiredService<StorageManager>().Get("NOWHERE")));
            Assert.Equal(ErrorCode.CanNotFindPathToExecute, unknown.Code);

            // Check-out takes no location; it empties LocationID, and ADO.NET returns a database
            // NULL from ExecuteScalar as DBNull.
            _factory.As("USER", s => s.GetRequiredService<StorageManager>().CheckOut(new[] { Item(samples[0]), Item(samples[1]) }));
            using (var adapter = _factory.Dam.CreateAdapter())
                Assert.IsType<DBNull>(adapter.ExecuteScalar("SELECT LocationID FROM PnS_Sample WHERE ID = @id", "@id", samples[0]));
        }

        [Fact]
        public void ExportedEntitiesLoadIntoAFreshDatabaseAndUpdateByNameTheSecondTime()
        {
            var name = "Synced" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The method is created as USER, but exporting and loading are done as ADMIN.
            _factory.As("USER", s => s.GetRequiredService<SaveEntitiesService>().Save(JObject.Parse(@"{ ""entities"": [ { ""eClass"": ""Method"", ""name"": """ + name + @""", ""stepType"": ""Assay"" } ] }")));
            var file = name + ".json";
            _factory.As("ADMIN", s =>
            {
                var sync = s.GetRequiredService<SyncManager>();
                var rows = sync.GetEntities("Method", JObject.Parse(@"{ ""filters"": [ { ""field"": ""name"", ""value"": """ + name + @""" } ] }"));
                // Exported rows leave out the CreatedBy column, matched without regard to case.
                Assert.DoesNotContain(rows.Single().Keys, k => k.Equals("CreatedBy", StringComparison.OrdinalIgnoreCase));
                sync.SaveToLocalFile(rows, file);
                Assert.Contains(file, sync.GetFiles());
                return 0;
            });

            // A second factory, disposed when the test ends, reads the file the first one wrote.
            using var fresh = new OblatecFactory();
            fresh.CreateClient();
            fresh.As("ADMIN", s => s.GetRequiredService<SyncManager>().LoadEntities(s.GetRequiredService<SyncManager>().GetEntitiesFromLocalFile(file)));
            var loaded = fresh.As("ADMIN", s => s.GetRequiredService<SyncManager>().GetEntitiesFromLocalFile(file));
            loaded[0]["stepType"] = "Purification";
            // Loading the same name again with overrideAll updates the existing row, so the count
            // stays 1 and StepType becomes Purification.
            fresh.As("ADMIN", s => s.GetRequiredService<SyncManager>().LoadEntities(loaded, overrideAll: true));
            using var adapter = fresh.Dam.CreateAdapter();
            Assert.Equal(1L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM WFM_Method WHERE Name = @n", "@n", name)));
            Assert.Equal("Purification", adapter.ExecuteScalar("SELECT StepType FROM WFM_Method WHERE Name = @n", "@n", name));
        }

        [Fact]
        public void ALoadOverwritesOnlyWhenEveryExistingNameIsAllowedAndLeavesTheCallerAsItIs()
        {
            var names = new List<string> { "Kept" + Guid.NewGuid().ToString("N").Substring(0, 6), "Kept" + Guid.NewGuid().ToString("N").Substring(0, 6) };
            foreach (var name in names)
                _factory.As("USER", s => s.GetRequiredService<SaveEntitiesService>().Save(JObject.Parse(@"{ ""entities"": [ { ""eClass"": ""Method"", ""name"": """ + name + @""", ""stepType"": ""Assay"" } ] }")));
            _factory.As("ADMIN", s =>
            {
                var sync = s.GetRequiredService<SyncManager>();
                Assert.Equal("ADMIN", s.GetRequiredService<ICurrentUserAccessor>().CurrentUser.ID);
                var rows = sync.GetEntities("Method", JObject.Parse(@"{ ""filters"": [ { ""field"": ""name"", ""values"": " + JArray.FromObject(names) + @" } ] }"));
                // Both names already exist in the target, so allowing only the first one must
                // throw; allowing both lets the load go through.
                Assert.Throws<UserMessageException>(() => sync.LoadEntities(rows, overrideNames: names.Take(1).ToList()));
                return sync.LoadEntities(rows, overrideNames: names);
            });
        }

        [Fact]
        public void ImportedRowsGetIDsOfTheirOwnAndAMappedNameAddsACopy()
        {
            var name = "Mapped" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var id = _factory.As("USER", s => s.GetRequiredService<SaveEntitiesService>().Save(JObject.Parse(@"{ ""entities"": [ { ""eClass"": ""Method"", ""name"": """ + name + @""", ""stepType"": ""Assay"" } ] }"))[0].ID);
            _factory.As("ADMIN", s =>
            {
                var sync = s.GetRequiredService<SyncManager>();
                var rows = sync.GetEntities("Method", JObject.Parse(@"{ ""filters"": [ { ""field"": ""name"", ""value"": """ + name + @""" } ] }"));
                // Exported rows carry no id key, so a load cannot reuse the source IDs.
                Assert.DoesNotContain(rows.Single().Keys, k => k.Equals("id", StringComparison.OrdinalIgnoreCase));
                // mapNames renames the row on load, so it is inserted as a new method beside the
                // original instead of overwriting it.
                return sync.LoadEntities(rows, mapNames: new Dictionary<string, string> { { name, name + " copy" } });
            });

            // The original keeps its name, and the copy is stored under a different ID.
            Assert.Equal(name, _factory.Scalar("SELECT Name FROM WFM_Method WHERE ID = @id", "@id", id));
            Assert.NotEqual(id, _factory.Scalar("SELECT ID FROM WFM_Method WHERE Name = @n", "@n", name + " copy"));
        }
    }
}
