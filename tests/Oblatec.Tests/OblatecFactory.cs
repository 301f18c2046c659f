using System;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Web;

namespace Oblatec.Tests
{
    /// <summary>
    /// The program as it starts in Development, on a database file of its own.
    /// </summary>
    public class OblatecFactory : WebApplicationFactory<Program>
    {
        public string DatabaseFile { get; } = Path.Combine(Path.GetTempPath(), "oblatec-test-" + Guid.NewGuid().ToString("N") + ".db");

        /// <summary>
        /// The program starts in its start folder, from which its relative paths
        /// (../PdfGeneratorService) resolve.
        /// </summary>
        static OblatecFactory()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "Oblatec.Web")))
                folder = folder.Parent;
            var start = Path.Combine(folder.FullName, "Oblatec.Web");
            Environment.SetEnvironmentVariable("ASPNETCORE_TEST_CONTENTROOT_OBLATEC_WEB", start);
            Directory.SetCurrentDirectory(start);
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseEnvironment("Development");
            builder.UseSetting("Oblatec:ConnectionString", "Data Source=" + DatabaseFile);
            builder.UseSetting("Oblatec:DDLConnectionString", "Data Source=" + DatabaseFile);
            foreach (var setting in Settings)
                builder.UseSetting(setting.Key, setting.Value);
        }

        /// <summary>
        /// Settings over those of appsettings.json.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> Settings { get; } = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// A scope whose current user is the seeded user with this ID.
        /// </summary>
        public IServiceScope ScopeAs(string userID)
        {
            var scope = Services.CreateScope();
            var users = scope.ServiceProvider.GetRequiredService<IOblatecUserManager>();
            scope.ServiceProvider.GetRequiredService<ICurrentUserAccessor>().CurrentUser = new CurrentUser(users.Find(userID));
            return scope;
        }

        public IDataAccessManager Dam => Services.GetRequiredService<IDataAccessManager>();

        /// <summary>
        /// Calls into the program's services in a scope whose current user is the seeded user.
        /// </summary>
        public T As<T>(string userID, Func<IServiceProvider, T> call)
        {
            using var scope = ScopeAs(userID);
            return call(scope.ServiceProvider);
        }

        public object Scalar(string sql, params object[] parameters)
        {
            using var adapter = Dam.CreateAdapter();
            return adapter.ExecuteScalar(sql, parameters);
        }
    }
}
