/*
 * Tests the demo and admin tooling against the started database: the assay demo setup's inboxes,
 * methods and fields; resetting table groups or whole tables; and the SQL Server script, DTO code
 * and admin or non-admin model views generated from the model. Results are read with the private
 * Count helper, which converts a scalar query result to a long.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Model.CodeGen;
using Oblatec.Core.Settings;
using Oblatec.Demo.AssayDM;
using Oblatec.Demo.DemoManager;
using Xunit;

namespace Oblatec.Tests
{
    public class DemoTests : IClassFixture<OblatecFactory>
    {
        private readonly OblatecFactory _factory;

        public DemoTests(OblatecFactory factory)
        {
            _factory = factory;
            _factory.CreateClient();
        }

        private long Count(string sql) => Convert.ToInt64(_factory.Scalar(sql));

        [Fact]
        public void TheAssayDemoCreatesItsInboxesAndMethodsWithTheirFields()
        {
            using (var scope = _factory.ScopeAs("ADMIN"))
            {
                var s = scope.ServiceProvider;
                s.GetRequiredService<DemoSetupAssayDM>().InitializeDatabase(s.GetRequiredService<IDataAccessManager>(), s.GetRequiredService<Datamodel>(), s.GetRequiredService<ICurrentUserAccessor>(), s.GetRequiredService<SettingsRepository>());
            }

            // Three inboxes whose names end in _Assay are expected. In LIKE, _ matches any single
            // character, so the pattern accepts any character in that place.
            Assert.Equal(3, Count("SELECT COUNT(*) FROM WFM_RequestInbox WHERE Name LIKE '%_Assay'"));
            // Fields are tied to their method through SubjectID, which is how these joins count
            // them.
            Assert.Equal(4, Count("SELECT COUNT(*) FROM WFM_Field f JOIN WFM_Method m ON m.ID = f.SubjectID WHERE m.Name = 'ActivityAssayHZY'"));
            Assert.Equal(5, Count("SELECT COUNT(*) FROM WFM_Field f JOIN WFM_Method m ON m.ID = f.SubjectID WHERE m.Name = 'SolubilityAssay'"));
            // No field may keep a SubjectID that starts with #.
            Assert.Equal(0, Count("SELECT COUNT(*) FROM WFM_Field WHERE SubjectID LIKE '#%'"));
            foreach (var result in new[] { "Solubility", "Precipitate" })
                Assert.Matches((string)_factory.Scalar("SELECT f.LabelRegex FROM WFM_Field f JOIN WFM_Method m ON m.ID = f.SubjectID WHERE m.Name = 'SolubilityAssay' AND f.Name = @name", "@name", result), result);
        }

        [Fact]
        public void ResettingAGroupEmptiesItsTablesAndAuditTablesAndKeepsTheSequences()
        {
            using var scope = _factory.ScopeAs("ADMIN");
            // A note is added through the EF context so the core group holds at least one row
            // before the reset.
            using (var db = _factory.Dam.CreateEFContext())
            {
                db.Notes.Add(new Oblatec.Core.DataAccess.Note { ID = "NRESET", Name = "NRESET", SubjectClass = "Project", SubjectID = "P" });
                db.SaveChanges();
            }
            var reset = scope.ServiceProvider.GetRequiredService<ServiceResetDatabase>();
            // Sequence and user counts are taken first so they can be compared after the reset.
            var sequences = Count("SELECT COUNT(*) FROM Core_Sequence");
            var users = Count("SELECT COUNT(*) FROM MD_User");

            // An unknown group name must change nothing, so the note is still there.
            reset.ResetGroups(new List<string> { "NoSuchGroup" });
            Assert.Equal(1, Count("SELECT COUNT(*) FROM Core_Note WHERE ID = 'NRESET'"));

            // The group is given in lower case while the tables are named Core_..., so the match
            // is expected to ignore case. Core_Sequence must keep its rows even though its name
            // puts it in that group.
            reset.ResetGroups(new List<string> { "core" });
            Assert.Equal(0, Count("SELECT COUNT(*) FROM Core_Note"));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM _Audit_Core_Note"));
            Assert.Equal(sequences, Count("SELECT COUNT(*) FROM Core_Sequence"));
            Assert.Equal(users, Count("SELECT COUNT(*) FROM MD_User"));

            // ResetFullTables takes a full table name, also written in lower case.
            reset.ResetFullTables(new List<string> { "log_auditevent" });
            Assert.Equal(0, Count("SELECT COUNT(*) FROM Log_AuditEvent"));
        }

        [Fact]
        public void TheSchemaToolsWriteTheirScriptsAndModelViews()
        {
            var model = _factory.Services.GetRequiredService<Datamodel>();
            var settings = _factory.Services.GetRequiredService<OblatecSettings>();
            var script = new DatamodelCodegenSqlServer(settings).InitializeDatabase(DatamodelLoader.Load(settings));
            Assert.Contains("CREATE TABLE", script);
            Assert.Contains("PnS_Sample", script);
            Assert.Contains("class Sample : PrimaryEntity", DatamodelCodegenEFCore.GenerateDTOs(model));
            Assert.Contains(model.GetAdminDatamodel().Tables, t => t.FullName == "MD_User");
            Assert.DoesNotContain(model.GetAdminDatamodel().Tables, t => t.FullName == "WFM_Experiment_Project");
            Assert.Contains(model.GetNonAdminDatamodel().Tables, t => t.FullName == "PnS_Sample");
            Assert.DoesNotContain(model.GetNonAdminDatamodel().Tables, t => t.FullName == "Core_ApiKey");
        }
    }
}
