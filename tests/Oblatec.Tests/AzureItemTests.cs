/*
 * Tests the manager that turns user reports into work items: a bug report's fields and attachment
 * relations, a rating's create, edit and existence checks, and the skipping of reports from
 * end-to-end test users. Each test resolves the manager from a fresh scope and checks the returned
 * item's field dictionary or relations. The third test sets the current user by hand instead of
 * going through ScopeAs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Oblatec.Modules.Managers;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace Oblatec.Tests
{
    public class AzureItemTests : IClassFixture<OblatecFactory>
    {
        private readonly OblatecFactory _factory;

        public AzureItemTests(OblatecFactory factory)
        {
            _factory = factory;
            // The returned client is discarded; the call is kept only for its side effects.
            _factory.CreateClient();
        }

        [Fact]
        public async Task ABugReportCarriesItsTextAndLinksToItsScreenshots()
        {
            using var scope = _factory.ScopeAs("USER");
            var manager = scope.ServiceProvider.GetRequiredService<AzureItemManager>();
            var user = scope.ServiceProvider.GetRequiredService<ICurrentUserAccessor>();
            var error = new Error { ID = "ERR1", URL = "https://lab.example/#/samples", Description = "Grid is empty", Expected = "rows", Observed = "nothing", Steps = "open the grid" };
            var files = new List<File> { new File { Name = "one.png", Content = Encoding.UTF8.GetBytes("1") }, new File { Name = "two.png", Content = Encoding.UTF8.GetBytes("2") } };

            // The error JSON's message, Boom, is expected to appear in the description. The stack
            // trace holds an escaped newline, so the parsed string has two lines.
            var bug = await manager.CreateBugAsync(error, JObject.Parse("{\"error\": {\"message\": \"Boom\", \"stacktrace\": \"at a\\nat b\"}}"), files, user);

            Assert.Equal("Grid is empty", bug.Fields["System.Title"]);
            Assert.Contains("https://lab.example/#/samples", (string)bug.Fields["System.Description"]);
            Assert.Contains("Boom", (string)bug.Fields["System.Description"]);
            Assert.Equal("open the grid", bug.Fields["Microsoft.VSTS.TCM.ReproSteps"]);
            Assert.Equal("CustomerReported", bug.Fields["System.Tags"]);
            // Relations are compared in order, so the attachment relations must follow the files
            // list: one.png, then two.png.
            Assert.Equal(new[] { "one.png", "two.png" }, bug.Relations.Select(r => JObject.FromObject(r)["attributes"].Value<string>("name")));
            Assert.All(bug.Relations, r => Assert.Contains("/_apis/wit/attachments/", JObject.FromObject(r).Value<string>("url")));
        }

        [Fact]
        public async Task ARatingIsCreatedEditedAndFound()
        {
            using var scope = _factory.ScopeAs("USER");
            var manager = scope.ServiceProvider.GetRequiredService<AzureItemManager>();
            var rating = await manager.CreateRatingAsync(JObject.Parse("{\"url\": \"u\", \"entity\": {\"content\": \"nice\", \"rating\": \"4\", \"route\": \"/samples\"}}"), scope.ServiceProvider.GetRequiredService<ICurrentUserAccessor>());
            Assert.Equal("4 - Very Good", rating.Fields["Microsoft.VSTS.Common.Rating"]);

            // Only the entity part and the existing id are passed. The same id must come back,
            // with "5" mapped to its rating text just as "4" became "4 - Very Good" above.
            var edited = await manager.EditRating(JObject.Parse("{\"entity\": {\"content\": \"better\", \"rating\": \"5\", \"route\": \"/samples\"}}"), rating.Id.Value);
            Assert.Equal(rating.Id, edited.Id);
            Assert.Equal("5 - Excellent", edited.Fields["Microsoft.VSTS.Common.Rating"]);
            Assert.True(manager.itemExists(rating.Id.Value));
            // An id 1000 above the created one is taken as one that does not exist.
            Assert.False(manager.itemExists(rating.Id.Value + 1000));
        }

        [Fact]
        public async Task ReportsOfEndToEndTestUsersAreSkipped()
        {
            using var scope = _factory.Services.CreateScope();
            var user = scope.ServiceProvider.GetRequiredService<ICurrentUserAccessor>();
            // The user is set directly so that its ID can start with E2E-TEST. For such a user
            // CreateBugAsync must return null, even with empty error, JSON and file inputs.
            user.CurrentUser = new Oblatec.Core.Common.Models.CurrentUser(new User { ID = "E2E-TEST-ONE", Name = "E2E" });
            Assert.Null(await scope.ServiceProvider.GetRequiredService<AzureItemManager>().CreateBugAsync(new Error(), new JObject(), new List<File>(), user));
        }
    }
}
