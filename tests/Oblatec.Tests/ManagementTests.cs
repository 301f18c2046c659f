/*
 * Exercises the management services in-process: project access and settings, department access,
 * sequences, and parent/child hierarchies of plates and samples. Each call runs in a scope whose
 * current user is a seeded user, through the factory's As helper. Save and Do wrap As for the
 * entity-saving service and for calls with no result. Access lists are read back through
 * IOblatecUserManager. The fixture and its database are shared by all tests, so names carry a GUID
 * or a random tag.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Oblatec.Modules;
using Oblatec.Modules.DataUpload;
using Oblatec.Modules.Managers;
using Xunit;

namespace Oblatec.Tests
{
    public class ManagementTests : IClassFixture<OblatecFactory>
    {
        private readonly OblatecFactory _factory;

        public ManagementTests(OblatecFactory factory)
        {
            _factory = factory;
            // Starts the program's host as soon as the class is built, before any test resolves
            // services.
            _factory.CreateClient();
        }


        /// <summary>
        /// As needs a result, so Do adapts a call without one by returning 0.
        /// </summary>
        private void Do(string user, Action<IServiceProvider> call) => _factory.As(user, s => { call(s); return 0; });

        /// <summary>
        /// Wraps a JSON array of entities in the {"entities": ...} body the service takes, and
        /// turns its result into a JArray for reading IDs and aliases.
        /// </summary>
        private JArray Save(string user, string entities) =>
            _factory.As(user, s => JArray.FromObject(s.GetRequiredService<SaveEntitiesService>().Save(JObject.Parse(@"{ ""entities"": " + entities + " }"))));

        /// <summary>
        /// Resolved from the root provider, outside any user scope.
        /// </summary>
        private IOblatecUserManager Users => _factory.Services.GetRequiredService<IOblatecUserManager>();

        [Fact]
        public void ProjectAccessIsGrantedListedAndRemovedAndSettingsKept()
        {
            var project = Save("ADMIN", @"[ { ""eClass"": ""Project"", ""name"": ""Managed " + Guid.NewGuid() + @""" } ]")[0].Value<string>("ID");

            Do("ADMIN", s => s.GetRequiredService<ProjectManager>().AddAccess(project, "Write", "USER2", null));
            Assert.Contains(JArray.FromObject(_factory.As("ADMIN", s => s.GetRequiredService<ProjectManager>().GetAccessControlList(project))), a => a.ToString().Contains("USER2"));
            Assert.Contains(Users.Find("USER2").Projects, p => p.ID == project && p.AccessType == "Write");

            _factory.As("ADMIN", s => s.GetRequiredService<ProjectManager>().UpsertSetting(project, "layout", JObject.Parse("{\"columns\": 3}")));
            // Once granted access, USER2 can read the setting ADMIN stored, and the JSON's value
            // shows up in Content as text.
            Assert.Contains("3", _factory.As("USER2", s => s.GetRequiredService<ProjectManager>().GetSetting(project, "layout")).Content);

            // USER has no write access on the project ADMIN created, so granting itself access is
            // refused with NoProjectWriteAccess.
            var refused = Assert.Throws<UserMessageException>(() => Do("USER", s => s.GetRequiredService<ProjectManager>().AddAccess(project, "Write", "USER", null)));
            Assert.Equal(ErrorCode.NoProjectWriteAccess, refused.Code);

            Do("ADMIN", s => s.GetRequiredService<ProjectManager>().RemoveAccess("USER2", project));
            Assert.DoesNotContain(Users.Find("USER2").Projects, p => p.ID == project);

            Do("ADMIN", s => s.GetRequiredService<ProjectManager>().Delete(project));
            using var adapter = _factory.Dam.CreateAdapter();
            // The deletion is checked in SQL against MD_Project; COUNT comes back as the database
            // driver's own numeric type, so it is converted to long before comparing.
            Assert.Equal(0L, Convert.ToInt64(adapter.ExecuteScalar("SELECT COUNT(*) FROM MD_Project WHERE ID = @id", "@id", project)));
        }

        [Fact]
        public void DepartmentAccessIsGrantedAndRemoved()
        {
            // LAB9 is added only if missing, because the shared database keeps it from earlier
            // runs of this test.
            using (_factory.ScopeAs("ADMIN"))
            using (var db = _factory.Dam.CreateEFContext())
            {
                if (!db.Departments.Any(d => d.ID == "LAB9"))
                    db.Departments.Add(new Department { ID = "LAB9", Name = "Lab nine", Status = "Completed" });
                db.SaveChanges();
            }
            Do("ADMIN", s => s.GetRequiredService<DepartmentManager>().AddAccess("LAB9", "USER", "Read"));
            Assert.Contains(Users.Find("USER").Departments, d => d.ID == "LAB9" && d.AccessType == "Read");
            // Removal passes lower-case IDs, so the test expects the manager to match department
            // and user IDs without regard to case.
            Do("ADMIN", s => s.GetRequiredService<DepartmentManager>().RemoveAccess("lab9", "user"));
            Assert.DoesNotContain(Users.Find("USER").Departments, d => d.ID == "LAB9");
        }

        [Fact]
        public void SequencesAreListedAndUpserted()
        {
            // As takes a plain function, so the upsert is awaited synchronously inside it.
            _factory.As("ADMIN", s => s.GetRequiredService<SequenceManager>().UpsertAsync(new Sequence { ID = "SampleID", Prefix = "SX", MinDigits = 7, NextValue = 500 }).GetAwaiter().GetResult());
            var sequence = _factory.As("ADMIN", s => s.GetRequiredService<SequenceManager>().GetAll()).Single(q => q.ID == "SampleID");
            Assert.Equal("SX", sequence.Value<string>("Prefix"));
            // The pattern is the prefix followed by one n per minimum digit: "SX" with MinDigits 7
            // gives "SXnnnnnnn".
            Assert.Equal("SXnnnnnnn", sequence.Value<string>("pattern"));
        }

        [Fact]
        public void HierarchiesOfPlatesAndSamplesAreBuilt()
        {
            var tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            // The three plates form a chain a, b, c through their parents aliases, so loading b
            // must show exactly c as its child and a as its parent; the type name is passed in
            // lower case.
            var plates = Save("USER", @"[
                { ""eClass"": ""Plate"", ""id"": ""#a"", ""name"": ""A" + tag + @""", ""format"": ""Plate"", ""nRows"": 8, ""nCols"": 12 },
                { ""eClass"": ""Plate"", ""id"": ""#b"", ""name"": ""B" + tag + @""", ""format"": ""Plate"", ""nRows"": 8, ""nCols"": 12, ""parents"": [ ""#a"" ] },
                { ""eClass"": ""Plate"", ""id"": ""#c"", ""name"": ""C" + tag + @""", ""format"": ""Plate"", ""nRows"": 8, ""nCols"": 12, ""parents"": [ ""#b"" ] } ]");
            var b = _factory.As("USER", s => s.GetRequiredService<EntityHierarchy>().LoadData("plate", plates[1].Value<string>("ID")));
            Assert.Equal(plates[2].Value<string>("ID"), b.Children.Single().ID);
            Assert.Equal(plates[0].Value<string>("ID"), b.Parents.Single().ID);

            // Samples link to their parent through parentID rather than a parents list; the root
            // must end up with its two children.
            var samples = Save("USER", @"[
                { ""eClass"": ""Sample"", ""id"": ""#r"", ""name"": ""R" + tag + @""", ""format"": ""Tube"" },
                { ""eClass"": ""Sample"", ""name"": ""R1" + tag + @""", ""format"": ""Tube"", ""parentID"": ""#r"" },
                { ""eClass"": ""Sample"", ""name"": ""R2" + tag + @""", ""format"": ""Tube"", ""parentID"": ""#r"" } ]");
            var root = _factory.As("USER", s => s.GetRequiredService<EntityHierarchy>().LoadData("Sample", samples[0].Value<string>("ID")));
            Assert.Equal(2, root.Children.Count);

            // A diamond: r has children l and m, both of which are parents of j, which has child
            // k. Loading from r gives two branches, and each reaches k through j, so a shared
            // descendant appears under both branches. Entities are found by idAlias, which the
            // save result reports for each alias.
            var diamond = Save("USER", @"[
                { ""eClass"": ""Plate"", ""id"": ""#r"", ""name"": ""R" + tag + @""", ""format"": ""Plate"", ""nRows"": 8, ""nCols"": 12 },
                { ""eClass"": ""Plate"", ""id"": ""#l"", ""name"": ""L" + tag + @""", ""format"": ""Plate"", ""nRows"": 8, ""nCols"": 12, ""parents"": [ ""#r"" ] },
                { ""eClass"": ""Plate"", ""id"": ""#m"", ""name"": ""M" + tag + @""", ""format"": ""Plate"", ""nRows"": 8, ""nCols"": 12, ""parents"": [ ""#r"" ] },
                { ""eClass"": ""Plate"", ""id"": ""#j"", ""name"": ""J" + tag + @""", ""format"": ""Plate"", ""nRows"": 8, ""nCols"": 12, ""parents"": [ ""#l"", ""#m"" ] },
                { ""eClass"": ""Plate"", ""id"": ""#k"", ""name"": ""K" + tag + @""", ""format"": ""Plate"", ""nRows"": 8, ""nCols"": 12, ""parents"": [ ""#j"" ] } ]");
            var top = _factory.As("USER", s => s.GetRequiredService<EntityHierarchy>().LoadData("plate", diamond.First(p => p.Value<string>("idAlias") == "#r").Value<string>("ID")));
            Assert.Equal(2, top.Children.Count);
            Assert.All(top.Children, branch => Assert.Equal(diamond.First(p => p.Value<string>("idAlias") == "#k").Value<string>("ID"), branch.Children.Single().Children.Single().ID));
        }
    }
}
