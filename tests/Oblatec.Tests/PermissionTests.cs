/*
 * Checks access control around the permission endpoint through the factory's HTTP clients and
 * service scopes. An admin client gets the permission list, a signed-in user without the right
 * gets 403, and a client with no credentials gets 401. An access token sent in a cookie and an API
 * key sent in a header each sign in as well. The API key test also checks that a key works only
 * for the scope it was created with, and that no stored hash equals the plain key. The last two
 * tests grant a permission through a role by writing PermissionMatrix and RoleAccessMatrix rows
 * directly. They then edit or delete that row and check that the user manager's permission set for
 * the role holder follows the change.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace Oblatec.Tests
{
    /// <summary>
    /// Every test in this class shares one OblatecFactory through IClassFixture, so rows one test
    /// writes can still be there for the next; that is why each role test uses its own permission
    /// row ID, role and user.
    /// </summary>
    public class PermissionTests : IClassFixture<OblatecFactory>
    {
        private const string Admin = "seed-admin@oblatec.example";
        private const string User = "seed-user@oblatec.example";
        private readonly OblatecFactory _factory;

        public PermissionTests(OblatecFactory factory)
        {
            _factory = factory;
        }

        [Fact]
        public async Task AdminGetsThePermissionListOthersAreRefused()
        {
            var admin = await _factory.CreateClient().SignedInAs(Admin);
            var list = JArray.Parse(await admin.GetStringAsync("/api/permission"));
            // The expected order matters here: Project.Create must be the first element of the
            // returned array, not just somewhere in it.
            Assert.Equal("Project.Create", list[0].Value<string>("id"));

            var user = await _factory.CreateClient().SignedInAs(User);
            // The same URL is refused in two ways: 403 for a signed-in user who lacks the
            // permission, and, on the next line, 401 for a client that sends no credentials.
            Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/api/permission")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.CreateClient().GetAsync("/api/permission")).StatusCode);
        }

        [Fact]
        public async Task ATokenInTheCookieSignsIn()
        {
            var client = _factory.CreateClient();
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/permission");
            // The token is sent only as an access_token cookie on this one request, with no other
            // credentials, so an OK status shows that the cookie alone signs the admin in.
            request.Headers.Add("Cookie", "access_token=" + await client.TokenFor(Admin));
            Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(request)).StatusCode);
        }

        [Fact]
        public async Task AnApiKeyIsKeptAsAHashAndSignsInItsUserForItsScope()
        {
            string key;
            // Because the scope acts as ADMIN, the new key belongs to that user, and GetUserForKey
            // below returns ADMIN as the key's owner.
            using (var scope = _factory.ScopeAs("ADMIN"))
            {
                var keys = scope.ServiceProvider.GetRequiredService<IApiKeyManager>();
                key = keys.AddKey(new ApiKey { Name = "sync", Scope = "sync" });
                Assert.Equal("ADMIN", keys.GetUserForKey(key, "sync").ID);
                // A key is bound to the scope it was added with: asking for the same key under any
                // other scope gives null.
                Assert.Null(keys.GetUserForKey(key, "other"));
                // The string AddKey returns must not match any stored Hash, so the plain key is
                // never what the list keeps.
                Assert.DoesNotContain(keys.GetAllKeys(), k => k.Hash == key);
            }

            var client = _factory.CreateClient();
            // The key is used only after the creating scope has been disposed, and the X-API-Key
            // header is this client's only credential.
            client.DefaultRequestHeaders.Add("X-API-Key", key);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/permission")).StatusCode);
        }

        [Fact]
        public void AnAccountWhosePasswordThePolicyRefusesIsReportedNotSeeded()
        {
            using var scope = _factory.ScopeAs("ADMIN");
            var seed = scope.ServiceProvider.GetRequiredService<Oblatec.Infrastructure.SeedService>();
            // A seed entry with only an id and the password argument "1" must be refused with
            // UserMessageException and not seeded; GetAwaiter().GetResult() rethrows the original
            // exception, not an AggregateException, so Assert.Throws can match its type.
            Assert.Throws<Oblatec.Core.Common.UserMessageException>(() => seed.SeedE2ETestUsers(new JArray(new JObject { { "id", "SHORTPW" } }), "1").GetAwaiter().GetResult());
        }

        /// <summary>
        /// Adds, as ADMIN, a permission row for a role and the role to the user, and refreshes the user.
        /// </summary>
        private IOblatecUserManager GrantThroughRole(string permissionRowID, string role, string permission, string user)
        {
            // The user manager is resolved from the root provider, so it stays usable after the
            // ADMIN scope below is disposed and can be returned to the caller.
            var users = _factory.Services.GetRequiredService<IOblatecUserManager>();
            using (_factory.ScopeAs("ADMIN"))
            using (var db = _factory.Dam.CreateEFContext())
            {
                // Both rows go straight into the tables through EF: the permission row links the
                // role to the permission, and the access row gives the role to the user.
                db.PermissionMatrix.Add(new PermissionMatrix { ID = permissionRowID, UserRoleID = role, PermissionID = permission });
                db.RoleAccessMatrix.Add(new RoleAccessMatrix { Role = role, UserID = user });
                db.SaveChanges();
            }
            // A Refresh is needed once after these direct writes; the tests that call this then
            // change or delete the row through other paths with no further Refresh.
            users.Refresh(user);
            return users;
        }

        [Fact]
        public void AnEditedPermissionRowReachesTheRoleHolders()
        {
            var users = GrantThroughRole("PMEDIT", "Editor", "Project.Read", "CUSTOMER");
            // At this point the Editor role grants only Project.Read, so Project.Create must still
            // be absent.
            Assert.DoesNotContain("Project.Create", users.Find("CUSTOMER").Permissions);

            // Only permissionID of the existing PMEDIT row is changed, through SaveEntitiesService
            // as ADMIN; no Refresh follows, so the next assertion shows this save path updates the
            // role holder's permissions by itself.
            _factory.As("ADMIN", s => s.GetRequiredService<Oblatec.Modules.DataUpload.SaveEntitiesService>().Save(JObject.Parse(@"{ ""entities"": [ { ""eClass"": ""PermissionMatrix"", ""id"": ""PMEDIT"", ""permissionID"": ""Project.Create"" } ] }")));
            Assert.Contains("Project.Create", users.Find("CUSTOMER").Permissions);
        }

        [Fact]
        public async Task DeletingAPermissionRowTakesItFromTheRoleHolders()
        {
            var users = GrantThroughRole("PMTEST", "Creator", "Project.Create", "USER2");
            Assert.Contains("Project.Create", users.Find("USER2").Permissions);

            var admin = await _factory.CreateClient().SignedInAs(Admin);
            // The row is deleted through the HTTP API as the admin; the response body is passed as
            // the assertion message so that a failure shows the server's error text.
            var deleted = await admin.DeleteAsync("/api/permission/PMTEST");
            Assert.True(deleted.IsSuccessStatusCode, await deleted.Content.ReadAsStringAsync());

            // USER2's permissions came only from PMTEST, so after the delete the set must be empty
            // with no Refresh, and the EF query confirms that the row itself is gone.
            Assert.Empty(users.Find("USER2").Permissions);
            using (var db = _factory.Dam.CreateEFContext())
                Assert.False(db.PermissionMatrix.Any(p => p.ID == "PMTEST"));
        }
    }
}
