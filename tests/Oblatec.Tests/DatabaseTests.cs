using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Settings;
using Oblatec.Database.Upgrader.Commands;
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
            foreach (var table in model.Tables)
                Assert.Equal(0L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM " + table.FullName + " WHERE 1 = 0")));
            Assert.Equal(1L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM sqlite_master WHERE name = '_Audit_PnS_Sample'")));
            Assert.Equal(1L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM Core_Sequence WHERE ID = 'SampleID'")));
            Assert.Equal(0L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM Core_V_Entity")));
            Assert.Equal("Admin", adapter.ExecuteScalar("SELECT Name FROM MD_User WHERE ID = 'ADMIN'"));
        }

        [Fact]
        public void UpgradeAddsANewColumnWithItsAuditEventsAndThenChangesNothing()
        {
            Upgrade();
            Upgrade();

            using var adapter = _factory.Dam.CreateAdapter();
            Assert.Equal(1L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM pragma_table_info('Core_Note') WHERE name = 'Remark'")));
            Assert.Equal(1L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM pragma_table_info('_Audit_Core_Note') WHERE name = 'Remark'")));
            Assert.Equal(1L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM Log_AuditEvent WHERE Type = 'DB_NewColumn' AND Report LIKE '%Core_Note: Remark%'")));
        }

        /// <summary>
        /// Upgrades the database to the program's model with a column Remark added to Core_Note.
        /// </summary>
        private void Upgrade()
        {
            var settings = _factory.Services.GetRequiredService<OblatecSettings>();
            var model = DatamodelLoader.Load(settings);
            var note = model.FindTable("Note");
            note.Columns.Add(new Datamodel.Column(note, "Remark", "NVARCHAR(100)", true, false, false));
            new UpgradeCommand(new Options(settings.DDLConnectionString, settings.Database.DBMS, null, model, false, settings.Instance.URIBase, false)).Execute();
        }

        [Fact]
        public void AnEntityInsertedThroughTheAdapterReadsBack()
        {
            using var scope = _factory.ScopeAs("ADMIN");
            var model = scope.ServiceProvider.GetRequiredService<Datamodel>();
            using var adapter = _factory.Dam.CreateAdapter();
            var id = adapter.CreateIDs(new List<CreatedIDs> { new CreatedIDs { Count = 1, SequenceID = "NoteID" } })[0].Get(0);
            var now = DateTime.UtcNow;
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

            var read = adapter.FetchEntity(id, "Note");
            Assert.Equal("first", read.Value<string>("Content"));
            Assert.Equal(now.Date, read.Value<DateTime>("CreatedDate"));
            Assert.Equal("Write", read.AccessType);
        }
    }
}
