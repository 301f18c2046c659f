/*
 * Tests dashboard handling across users: the owner's create, read, rename and delete cycle, the
 * refusal of another user's update, the listing of dashboards shared by department, user or role,
 * and the dashboards and preview features that an enabled installed app contributes. The tests
 * pass user IDs such as USER, USER2, ADMIN and OUTSIDER to the factory with each manager call and
 * expect the results to differ by that ID. Dashboard names carry a fresh GUID so they stay
 * distinct across tests and runs.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common;
using Oblatec.Core.DataAccess;
using Oblatec.Core.Settings;
using Oblatec.Modules.Apps;
using Oblatec.Modules.Managers;
using Oblatec.Modules.Repositories;
using Xunit;

namespace Oblatec.Tests
{
    public class DashboardTests : IClassFixture<OblatecFactory>
    {
        private readonly OblatecFactory _factory;

        public DashboardTests(OblatecFactory factory)
        {
            _factory = factory;
            _factory.CreateClient();
        }


        /// <summary>
        /// Builds the smallest dashboard JSON: the name with a new GUID appended, a fixed
        /// description, an empty widget array, and the given shares or an empty object. For
        /// example, Board("Dept") yields a name of the form "Dept &lt;guid&gt;".
        /// </summary>
        private static JObject Board(string name, JObject shares = null) =>
            new JObject { { "name", name + " " + Guid.NewGuid() }, { "description", "d" }, { "widgets", new JArray() }, { "shares", shares ?? new JObject() } };

        [Fact]
        public void OwnDashboardsAreCreatedReadUpdatedAndDeleted()
        {
            var board = _factory.As("USER", s => s.GetRequiredService<DashboardManager>().Create(Board("Mine")));
            Assert.NotNull(_factory.As("USER", s => s.GetRequiredService<DashboardManager>().Get(board.ID)));
            // The update carries only id, name and widgets; new JArray(1) holds a single element,
            // the number 1.
            _factory.As("USER", s => s.GetRequiredService<DashboardManager>().Update(new JObject { { "id", board.ID }, { "name", "Renamed " + board.ID }, { "widgets", new JArray(1) } }));
            Assert.StartsWith("Renamed", _factory.As("USER", s => s.GetRequiredService<DashboardManager>().Get(board.ID)).Name);

            // USER2 did not create the dashboard, so its update must throw a user-message
            // exception with code E00005.
            var stranger = Assert.Throws<UserMessageException>(() => _factory.As("USER2", s => s.GetRequiredService<DashboardManager>().Update(new JObject { { "id", board.ID }, { "widgets", new JArray() } })));
            Assert.Equal(ErrorCode.E00005, stranger.Code);

            _factory.As("USER", s => { s.GetRequiredService<DashboardManager>().Delete(board.ID); return 0; });
            // After deletion, Get is expected to return null rather than throw.
            Assert.Null(_factory.As("USER", s => s.GetRequiredService<DashboardManager>().Get(board.ID)));
        }

        [Fact]
        public void SharedDashboardsAreListedForWhomTheyAreSharedWith()
        {
            var users = _factory.Services.GetRequiredService<Oblatec.Core.Common.Interfaces.IOblatecUserManager>();
            // OUTSIDER is created only when absent, so a rerun against the same database does not
            // create it twice. Its department is ELSEWHERE, not SCIF.
            if (users.Find("OUTSIDER") == null)
                users.Create(new User { ID = "OUTSIDER", Name = "Outsider", DepartmentID = "ELSEWHERE", IsActive = true, Email = "outsider@oblatec.example" });
            // Gives USER2 the Reviewer role so the role-shared dashboard below can reach USER2
            // through that role.
            _factory.As("ADMIN", s => { new UserRoleManager(users, _factory.Dam, s.GetRequiredService<Oblatec.Core.Common.Interfaces.ICurrentUserAccessor>(), null).AssignUser(new UserRoleModel("Reviewer", "USER2")); return 0; });

            // Three dashboards, each shared one way: by department SCIF, by user USER2, and by
            // role Reviewer.
            var byDepartment = _factory.As("USER", s => s.GetRequiredService<DashboardManager>().Create(Board("Dept", new JObject { { "departmentIDs", new JArray("SCIF") } }))).ID;
            var byUser = _factory.As("USER", s => s.GetRequiredService<DashboardManager>().Create(Board("User", new JObject { { "userIDs", new JArray("USER2") } }))).ID;
            var byRole = _factory.As("USER", s => s.GetRequiredService<DashboardManager>().Create(Board("Role", new JObject { { "userRoles", new JArray("Reviewer") } }))).ID;

            var seenByUser2 = _factory.As("USER2", s => s.GetRequiredService<DashboardManager>().GetAll()).Select(d => d.ID).ToList();
            Assert.Contains(byDepartment, seenByUser2);
            Assert.Contains(byUser, seenByUser2);
            Assert.Contains(byRole, seenByUser2);
            // OUTSIDER is in another department, lacks the Reviewer role and is not named in any
            // share, so none of the three may appear in its list.
            var seenByOutsider = _factory.As("OUTSIDER", s => s.GetRequiredService<DashboardManager>().GetAll()).Select(d => d.ID).ToList();
            Assert.DoesNotContain(byDepartment, seenByOutsider);
            Assert.DoesNotContain(byUser, seenByOutsider);
            Assert.DoesNotContain(byRole, seenByOutsider);
        }

        [Fact]
        public void AnEnabledAppContributesDashboardsAndPreviewFeaturesThatInstanceAndUserValuesOverride()
        {
            var feature = "feature" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The manifest lists one dashboard path and one preview feature that is off by
            // default. The feature ID takes six hex characters of a GUID, so each run adds a
            // distinct feature.
            var manifest = new JObject { { "name", "demo-app" }, { "oblatec", new JObject { { "contributions", new JObject {
                { "dashboards", new JArray("dashboards/overview.json") },
                { "previewFeatures", new JArray(new JObject { { "id", feature }, { "default", false }, { "name", "New view" } }) } } } } } };
            // The app, its file content and the resource that ties the manifest's dashboard path
            // to that content are written straight into the database.
            using (_factory.ScopeAs("ADMIN"))
            using (var db = _factory.Dam.CreateEFContext())
            {
                var app = new App { ID = db.CreateID<App>(), Name = "App " + feature, Type = AppType.Installed, IsEnabled = true, Manifest = manifest.ToString() };
                db.Apps.Add(app);
                db.FileContents.Add(new FileContent { ID = "FC" + feature, Content = Encoding.UTF8.GetBytes("{\"id\": \"APPDASH" + feature + "\", \"name\": \"Overview\"}") });
                // Route repeats the manifest's dashboard path, linking this content to that entry.
                db.AppResources.Add(new AppResource { AppID = app.ID, Route = "dashboards/overview.json", FileContentID = "FC" + feature });
                db.SaveChanges();
            }
            _factory.As("ADMIN", s =>
            {
                // Resources are loaded before the apps are bootstrapped. Afterwards the app's
                // dashboard and feature are expected to be available to users.
                s.GetRequiredService<SettingsRepository>().LoadResources();
                s.GetRequiredService<AppManager>().BootstrapApps(false, false);
                return 0;
            });

            // The dashboard ID comes from the JSON held in the file content, not from a Create
            // call.
            Assert.Contains(_factory.As("USER", s => s.GetRequiredService<DashboardManager>().GetAll()), d => d.ID == "APPDASH" + feature);

            var features = _factory.Services.GetRequiredService<PreviewFeatureRepository>();
            // Reads the feature's Enabled flag as USER sees it. Single throws if the feature is
            // missing or listed twice.
            bool Enabled() => _factory.As("USER", s => features.GetFeaturesForUser().Single(f => f.ID == feature).Enabled);
            Assert.False(Enabled());
            // USER2 switching the feature on for itself must leave USER at the default false.
            _factory.As("USER2", s =>
            {
                var own = features.GetFeaturesForUser().Single(f => f.ID == feature);
                own.Enabled = true;
                features.UpdateFeatureForUser(own);
                return 0;
            });
            Assert.False(Enabled());
            // Trace: the default false stays false for USER; enabling it for the instance makes
            // USER see true; USER's own false then overrides the instance value.
            features.UpdateFeatureForInstance(new PreviewFeatureModel(feature, "New view", null, true));
            Assert.True(Enabled());
            _factory.As("USER", s => { features.UpdateFeatureForUser(new PreviewFeatureModel(feature, "New view", null, false)); return 0; });
            Assert.False(Enabled());
        }
    }
}
