/*
 * Checks that files saved through the entity-saving service can be downloaded from /api/file, that
 * their name and media type can be edited, and that symlinks and access rules hold. The class
 * takes two fixtures, each a separately running program. In the plain factory the file bytes stay
 * in the database. BlobFactory points the default file store at a blob provider instead. SaveFile
 * is the shared setup: it saves a note and a file as USER and returns the file's generated ID,
 * which the tests then fetch with a signed-in client and check against the stored rows through an
 * EF context.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess;
using Oblatec.Modules.DataUpload;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace Oblatec.Tests
{
    /// <summary>
    /// The program with the Azure Blob store (azurite, started by .ci/azurite) as its default.
    /// </summary>
    public class BlobFactory : OblatecFactory
    {
        public BlobFactory()
        {
            // The default store is written as provider type and container joined by a colon; the
            // download test expects exactly this string in the file row's ExternalSystem column.
            Settings["Oblatec:FileStorage:Default"] = "AzureBlobStorageProvider:oblatec-files";
            Settings["Oblatec:FileStorage:Providers:0:Type"] = "AzureBlobStorageProvider";
            // This is the Azure Storage development connection string, so the provider talks to a
            // local storage emulator that must be running for the blob case.
            Settings["Oblatec:FileStorage:Providers:0:ConnectionString"] = "UseDevelopmentStorage=true";
        }
    }

    /// <summary>
    /// xUnit builds each fixture once for the class and shares it among its tests, so rows pile up
    /// across tests; names and link IDs carry fresh GUID text to stay distinct.
    /// </summary>
    public class FileTests : IClassFixture<OblatecFactory>, IClassFixture<BlobFactory>
    {
        private readonly OblatecFactory _database;
        private readonly BlobFactory _blob;

        public FileTests(OblatecFactory database, BlobFactory blob)
        {
            _database = database;
            _blob = blob;
        }

        /// <summary>
        /// Saves a project with a file as USER and answers the file's ID.
        /// </summary>
        private static string SaveFile(OblatecFactory factory, string content)
        {
            using var scope = factory.ScopeAs("USER");
            // Both entities go in one save. The note gets the alias #n and the file's subjectID
            // refers to it, so the service must resolve the alias to the note's real ID within the
            // batch. Content travels as base64 of the UTF-8 bytes; for example "x" is sent as
            // "eA==".
            var saved = scope.ServiceProvider.GetRequiredService<SaveEntitiesService>().Save(JObject.Parse(@"{ ""entities"": [
                { ""eClass"": ""Note"", ""id"": ""#n"", ""name"": ""Files " + Guid.NewGuid() + @""", ""subjectClass"": ""Project"", ""subjectID"": ""NONE"" },
                { ""eClass"": ""File"", ""name"": ""data.csv"", ""subjectClass"": ""Note"", ""subjectID"": ""#n"", ""mediaType"": ""text/csv"",
                  ""content"": """ + Convert.ToBase64String(Encoding.UTF8.GetBytes(content)) + @""" } ] }"));
            // The result holds both saved entities; picking the file by eClass rather than by
            // position keeps this independent of the order the service returns them in.
            return saved.First(e => e.Value<string>("eClass") == "File").ID;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task AFileDownloadsWithItsBytesAndMediaTypeFromEitherStore(bool blob)
        {
            // The same steps run against both fixtures; only where the bytes end up differs.
            OblatecFactory factory = blob ? _blob : _database;
            var client = await factory.CreateClient().SignedInAs("seed-user@oblatec.example");
            var id = SaveFile(factory, "a,b\n1,2");

            var response = await client.GetAsync("/api/file/" + id);
            Assert.Equal("text/csv", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("a,b\n1,2", await response.Content.ReadAsStringAsync());
            // With the blob store the file row names the external store and no FileContents row
            // exists; with the database store ExternalSystem is null and the bytes sit in
            // FileContents under the file's ID.
            using var db = factory.Dam.CreateEFContext();
            Assert.Equal(blob ? "AzureBlobStorageProvider:oblatec-files" : null, db.Files.Single(f => f.ID == id).ExternalSystem);
            Assert.Equal(!blob, db.FileContents.Any(c => c.ID == id));
        }

        [Fact]
        public void AFilesNameAndMediaTypeAreEdited()
        {
            var id = SaveFile(_database, "x");
            // The edit carries the existing ID, a version of 0 and only the name and media type,
            // so the save is applied to the file SaveFile just created.
            using (var scope = _database.ScopeAs("USER"))
                scope.ServiceProvider.GetRequiredService<SaveEntitiesService>().Save(JObject.Parse(@"{ ""entities"": [
                    { ""eClass"": ""File"", ""id"": """ + id + @""", ""version"": 0, ""name"": ""renamed.txt"", ""mediaType"": ""text/plain"" } ] }"));
            using var db = _database.Dam.CreateEFContext();
            var file = db.Files.Single(f => f.ID == id);
            Assert.Equal("renamed.txt", file.Name);
            Assert.Equal("text/plain", file.MediaType);
        }

        [Fact]
        public async Task SymlinksServeTheirTargetAndOthersSubjectsAndStrangersAreRefused()
        {
            var client = await _database.CreateClient().SignedInAs("seed-user@oblatec.example");
            var id = SaveFile(_database, "target");
            // The link ID is "FLINK" plus the first six hex characters of a new GUID in upper
            // case, so repeated runs on the shared database don't collide.
            var link = "FLINK" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            // The symlink row is written straight through EF under a USER scope. It shares the
            // target's subject and sets SymlinkID to the target, so downloading the link must
            // return the target's bytes.
            using (_database.ScopeAs("USER"))
            using (var db = _database.Dam.CreateEFContext())
            {
                var target = db.Files.Single(f => f.ID == id);
                db.Files.Add(new File { ID = link, Name = "link.csv", SubjectClass = target.SubjectClass, SubjectID = target.SubjectID, SymlinkID = id, MediaType = "text/csv" });
                db.SaveChanges();
            }
            Assert.Equal("target", await client.GetStringAsync("/api/file/" + link));

            var users = _database.Services.GetRequiredService<Oblatec.Core.Common.Interfaces.IOblatecUserManager>();
            // FARAWAY is created only if missing, so running this again against the same fixture
            // doesn't fail on a duplicate user.
            if (users.Find("FARAWAY") == null)
                users.Create(new User { ID = "FARAWAY", Name = "Far away", DepartmentID = "FAR", IsActive = true, Email = "faraway@oblatec.example" });
            // An Identity account with the same email and the shared test password lets the
            // stranger get a token. CreateAsync reports a duplicate name through its result
            // instead of throwing, and the result isn't checked.
            using (var scope = _database.ScopeAs("ADMIN"))
                await scope.ServiceProvider.GetRequiredService<Microsoft.AspNetCore.Identity.UserManager<Oblatec.Infrastructure.Identity.ApplicationUser>>()
                    .CreateAsync(new Oblatec.Infrastructure.Identity.ApplicationUser { UserName = "faraway@oblatec.example", Email = "faraway@oblatec.example" }, HttpClientExtensions.Password);
            var stranger = await _database.CreateClient().SignedInAs("faraway@oblatec.example");
            var refused = await stranger.GetAsync("/api/file/" + id);
            // A refusal comes back as a JSON array of errors, and the first one carries the code.
            Assert.Equal("NO_ACCESS", JArray.Parse(await refused.Content.ReadAsStringAsync())[0].Value<string>("code"));

            // Redirects are not followed, so the 302 itself can be inspected. The original path
            // and query are escaped into ReturnUrl; for example "/api/file/ID?v=2" becomes
            // "%2Fapi%2Ffile%2FID%3Fv%3D2".
            var anonymous = _database.CreateClient(new Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
            var redirect = await anonymous.GetAsync("/api/file/" + id + "?v=2");
            Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
            Assert.Equal("/?ReturnUrl=" + Uri.EscapeDataString("/api/file/" + id + "?v=2"), redirect.Headers.Location.OriginalString);
        }
    }
}
