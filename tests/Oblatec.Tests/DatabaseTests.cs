/*
 * Tests the SQLite database built at start-up and the upgrade command run against it. The checks
 * cover that every model table exists along with audit tables, sequences, views and seed rows;
 * that an added column reaches its table, its audit table and the audit log once; and that a table
 * with rows keeps them, its unique index and its triggers when columns are added. Further tests
 * show a forbidden NOT NULL column is refused, a unique name is enforced, and an entity written
 * through the adapter reads back. The private Upgrade helper loads the model from settings, adds
 * columns to one table and runs the upgrade with the DDL connection string, so its changes persist
 * in the database for the other tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Settings;
using Oblatec.Database.Upgrader.Commands;
using Oblatec.Modules.DataUpload;
using Xunit;

namespace Oblatec.Tests
{
    public class DatabaseTests : IClassFixture<OblatecFactory>
    {
        private readonly OblatecFactory _factory;

        public DatabaseTests(OblatecFactory factory)
        {
            _factory = factory;
            _factory.CreateClient();
        }

        [Fact]
        public void StartCreatesTablesAuditTablesSequencesViewsAndSeeds()
        {
            using var adapter = _factory.Dam.CreateAdapter();
            var model = _factory.Services.GetRequiredService<Datamodel>();
            // WHERE 1 = 0 returns no rows, so each query only proves that the table exists; SQLite
            // fails the query for a missing table.
            foreach (var table in model.Tables)
                Assert.Equal(0L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM " + table.FullName + " WHERE 1 = 0")));
            // An audit table is named _Audit_ followed by the table's full name, here PnS_Sample.
            Assert.Equal(1L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM sqlite_master WHERE name = '_Audit_PnS_Sample'")));
            Assert.Equal(1L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM Core_Sequence WHERE ID = 'SampleID'")));
            // The view must exist but hold no rows right after start.
            Assert.Equal(0L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM Core_V_Entity")));
            Assert.Equal("Admin", adapter.ExecuteScalar("SELECT Name FROM MD_User WHERE ID = 'ADMIN'"));
            // SQLite reports the journal mode in lower case, so "wal" is compared exactly.
            Assert.Equal("wal", adapter.ExecuteScalar("PRAGMA journal_mode"));
        }

        [Fact]
        public void UpgradeAddsANewColumnWithItsAuditEventsAndThenChangesNothing()
        {
            // The same upgrade runs twice. The single column, audit column and audit event
            // asserted below show that the second run adds nothing.
            Upgrade("Note", ("Remark", "NVARCHAR(100)", true, null));
            Upgrade("Note", ("Remark", "NVARCHAR(100)", true, null));

            using var adapter = _factory.Dam.CreateAdapter();
            Assert.Equal(1L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM pragma_table_info('Core_Note') WHERE name = 'Remark'")));
            Assert.Equal(1L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM pragma_table_info('_Audit_Core_Note') WHERE name = 'Remark'")));
            // The audit event's report is matched with LIKE on "Core_Note: Remark", the table and
            // column names.
            Assert.Equal(1L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM Log_AuditEvent WHERE Type = 'DB_NewColumn' AND Report LIKE '%Core_Note: Remark%'")));
        }

        [Fact]
        public void ATableWithRowsGainsSeveralColumnsAtOnceAndKeepsItsRowsAndUniqueIndex()
        {
            // Rows are counted before the upgrade so they can be compared with the rows that carry
            // the new values afterwards.
            var users = Convert.ToInt64(_factory.Scalar("SELECT COUNT(*) FROM MD_User"));
            // Level is NOT NULL with upgrade default 1, so existing rows get 1. Remark is nullable
            // with no default, so it stays NULL.
            Upgrade("User", ("Level", "INT", false, "1"), ("Remark", "NVARCHAR(100)", true, null));

            using var adapter = _factory.Dam.CreateAdapter();
            // Every earlier row must match, which shows no row was lost and each received the
            // defaults.
            Assert.Equal(users, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM MD_User WHERE Level = 1 AND Remark IS NULL")));
            Assert.Equal(2L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM pragma_table_info('_Audit_MD_User') WHERE name IN ('Level', 'Remark')")));
            // The update trigger's SQL must now reference new.Remark, so the trigger covers the
            // added column.
            Assert.Contains("new.Remark", (string)adapter.ExecuteScalar("SELECT sql FROM sqlite_master WHERE name = 'MD_User_Update'"));
            // The unique index on Name must still exist after the upgrade.
            Assert.Equal(1L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM sqlite_master WHERE name = 'UQ_Name__MD_User'")));
        }

        [Fact]
        public void AnUpgradeTheModelForbidsReportsItsErrorsAndChangesNothing()
        {
            // Grade is NOT NULL with neither a default nor an upgrade default. The upgrade must
            // refuse it with a user-message exception and leave MD_Department without the column.
            var error = Assert.Throws<UserMessageException>(() => Upgrade("Department", ("Grade", "INT", false, null)));
            Assert.Contains("New NOT NULL columns must set a Default or UpgradeDefault value", error.Message);
            // The check uses the full name MD_Department, while Upgrade takes the short name
            // Department.
            Assert.Equal(0L, Convert.ToInt64(_factory.Scalar("SELECT COUNT(*) FROM pragma_table_info('MD_Department') WHERE name = 'Grade'")));
        }

        [Fact]
        public void ASecondEntityWithATakenNameIsRefusedAsAConstraintViolation()
        {
            var name = "Unique " + Guid.NewGuid();
            // Both calls save a plate under the same name, so the second one runs into the unique
            // index on PnS_Plate.Name.
            string Save() => _factory.As("USER", services => services.GetRequiredService<SaveEntitiesService>()
                .Save(JObject.Parse(@"{ ""entities"": [ { ""eClass"": ""Plate"", ""name"": """ + name + @""", ""format"": ""Plate"", ""nRows"": 8, ""nCols"": 12 } ] }"))[0].ID);

            Save();
            var error = Assert.Throws<SqliteException>(Save);
            // Both the error code and the message come from SQLite; the message names the table
            // and column that clash.
            Assert.Equal(19, error.SqliteErrorCode);
            Assert.Contains("UNIQUE constraint failed: PnS_Plate.Name", error.Message);
        }

        /// <summary>
        /// Upgrades the database to the program's model with columns (name, type, nullable,
        /// upgrade default) added to a table.
        /// </summary>
        private void Upgrade(string table, params (string Name, string Type, bool AllowNull, string UpgradeDefault)[] columns)
        {
            // The model is loaded from settings rather than taken from the service provider.
            var settings = _factory.Services.GetRequiredService<OblatecSettings>();
            var model = DatamodelLoader.Load(settings);
            var changed = model.FindTable(table);
            foreach (var column in columns)
                changed.Columns.Add(new Datamodel.Column(changed, column.Name, column.Type, column.AllowNull, false, false) { Database = { UpgradeDefaultValue = column.UpgradeDefault } });
            // Execute is where a refused change throws, which is what
            // AnUpgradeTheModelForbidsReportsItsErrorsAndChangesNothing relies on.
            new UpgradeCommand(new Options(settings.DDLConnectionString, settings.Database.DBMS, null, model, false, settings.Instance.URIBase, false)).Execute();
        }

        [Fact]
        public void AnEntityInsertedThroughTheAdapterReadsBack()
        {
            using var scope = _factory.ScopeAs("ADMIN");
            var model = scope.ServiceProvider.GetRequiredService<Datamodel>();
            using var adapter = _factory.Dam.CreateAdapter();
            // One value is drawn from the NoteID sequence, and Get(0) takes the first created ID.
            var id = adapter.CreateIDs(new List<CreatedIDs> { new CreatedIDs { Count = 1, SequenceID = "NoteID" } })[0].Get(0);
            var now = DateTime.UtcNow;
            // The insert goes straight through the adapter, so the test itself sets the creation,
            // modification, version, status and ownership columns.
            adapter.InsertEntities(new List<DynamicEntity>
            {
                new DynamicEntity(model.FindTable("Note"), DynamicEntity.EntityState.Insert)
                {
                    { "ID", id }, { "SortIndex", 0 }, { "CreatedDate", now.Date }, { "CreatedUtc", now }, { "CreatedBy", "ADMIN" },
                    { "Version", 0 }, { "ModifiedDate", now.Date }, { "ModifiedUtc", now }, { "ModifiedBy", "ADMIN" },
                    { "Status", "Initial" }, { "Name", "Note " + id }, { "DepartmentID", "SCIF" }, { "Type", "Note" },
                    { "SubjectClass", "Project" }, { "SubjectID", "PRJ00001" }, { "Content", "first" }, { "UserID", "ADMIN" }
                }
            });

            // Read back in the ADMIN scope, the row must report Write access. CreatedDate is
            // compared on its date part only, matching what was stored.
            var read = adapter.FetchEntity(id, "Note");
            Assert.Equal("first", read.Value<string>("Content"));
            Assert.Equal(now.Date, read.Value<DateTime>("CreatedDate"));
            Assert.Equal("Write", read.AccessType);
        }
    }
}
