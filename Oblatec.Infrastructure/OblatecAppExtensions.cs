/*
 * Extension methods on the application builder that wire startup: an email listener, the
 * authentication pipeline, an SDK check middleware, logging and telemetry, and database and model
 * preparation. Each method resolves what it needs from app.ApplicationServices and returns the
 * same builder, so calls can be chained. UseOblatecIoCAndDB works in order: it may upgrade the
 * schema and seed data, then bootstraps apps, then reads the live tables and views into the shared
 * Datamodel and loads its data access and resources. Services come from GetService, which yields
 * null for anything unregistered, and the following calls would then throw.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Oblatec.Core.Utils;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.Settings;
using Oblatec.Core.Common.Interfaces;
using JSNLog;
using Microsoft.Extensions.Logging;
using Oblatec.Core.DataAccess.Managers;
using Microsoft.Extensions.DependencyInjection;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Modules.Email;
using Oblatec.Database.Upgrader.Commands;
using Oblatec.Database.Upgrader;
using Oblatec.Modules.Apps;
using Rebus.ServiceProvider;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Oblatec.Infrastructure.ApplicationInsights;
using Oblatec.Infrastructure.Authentication;

namespace Oblatec.Infrastructure
{
    public static class OblatecAppExtensions
    {
        /// <summary>
        /// Builds an EmailManager from services of the root provider, starts the listener with the
        /// given address and the value 5000, and keeps the listener reachable through
        /// app.Properties under the key "EmailLocalListener".
        /// </summary>
        public static IApplicationBuilder UseEmailListener(this IApplicationBuilder app, string address)
        {
            var currentUserAccessor = app.ApplicationServices.GetService<ICurrentUserAccessor>();
            var dam = app.ApplicationServices.GetService<IDataAccessManager>();
            var model = app.ApplicationServices.GetService<Datamodel>();
            var userManager = app.ApplicationServices.GetService<IOblatecUserManager>();
            var settings = app.ApplicationServices.GetService<OblatecSettings>();

            var emailManager = new EmailManager(dam, userManager, model, settings);
            var listener = new EmailLocalListener(address, settings, emailManager, currentUserAccessor);
            listener.Start(5000);
            app.Properties[nameof(EmailLocalListener)] = listener;

            return app;
        }

        /// <summary>
        /// Registers the 401 redirect, then the authentication middleware. ASP.NET Core runs
        /// middleware in registration order, so MiddlewareJWTCookie sees the request before
        /// UseAuthentication, and MiddlewareCurrentUser runs after the user is authenticated but
        /// before authorization checks; reordering these lines changes what each step can see.
        /// </summary>
        public static IApplicationBuilder UseOblatecAuthentication(this IApplicationBuilder app)
        {
            // A 401 on a GET under /api/file becomes a redirect to the root with the original path
            // and query, escaped, as ReturnUrl, e.g. /api/file/7?v=2 goes to
            // /?ReturnUrl=%2Fapi%2Ffile%2F7%3Fv%3D2.
            // Other status codes get nothing from this handler.
            app.UseStatusCodePages(async context =>
            {
                var request = context.HttpContext.Request;
                var response = context.HttpContext.Response;
                // Path.Value can be null for an empty path, and the empty-string fallback keeps
                // StartsWith from throwing.
                var path = request.Path.Value ?? "";

                if (response.StatusCode == StatusCodes.Status401Unauthorized && request.Method == "GET" &&
                    path.StartsWith("/api/file", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    // QueryString already carries its leading "?" when present, so it is appended
                    // to the path as it is before escaping.
                    response.Redirect("/?ReturnUrl=" + System.Uri.EscapeDataString(path + request.QueryString));
                }
            });

            app.UseMiddleware<MiddlewareJWTCookie>();
            app.UseAuthentication();
            app.UseMiddleware<MiddlewareCurrentUser>();
            app.UseAuthorization();

            return app;
        }

        public static IApplicationBuilder UseSdkCheck(this IApplicationBuilder app)
        {
            app.UseMiddleware<MiddlewareSdkCheck>();
            return app;
        }
        public static IApplicationBuilder UseOblatecLogging(this IApplicationBuilder app, ILoggerFactory loggerFactory, string defaultLogLevel)
        {
            app.UseMiddleware<MiddlewareBodyTelemetry>();

            JsnlogConfiguration jsnlogConfiguration = new JsnlogConfiguration
            {
                serverSideMessageFormat = "%userAgent | %logger | %userHostAddress | %jsonmessage"
            };

            app.UseJSNLog(new LoggingAdapter(loggerFactory), jsnlogConfiguration);

            // A null or empty level gives Warning; otherwise Enum.Parse matches case-sensitively,
            // so "Error" gives LogLevel.Error, while "error" or an unknown name throws
            // ArgumentException and stops startup.
            var logLevel = string.IsNullOrEmpty(defaultLogLevel) ? LogLevel.Warning : (LogLevel)System.Enum.Parse(typeof(LogLevel), defaultLogLevel);

            // File logging is added on premises and in the SDK environment; other environments get
            // no log file from here.
            if (EnvUtils.IsOnPremisesEnvironment || EnvUtils.IsSdkEnvironment)
            {
                // The size limit is 1 * 1024 * 1024 * 1024 = 1,073,741,824 bytes per file, which
                // still fits in an int, and at most 31 files are kept.
                loggerFactory.AddFile("Logs/{Date}.txt", logLevel, fileSizeLimitBytes: 1 * 1024 * 1024 * 1024, retainedFileCountLimit: 31, outputTemplate: "{Timestamp:o} {RequestId,13} [{Level:u3}] {Message} ({EventId:x8}){NewLine}{Exception}");
            }

            var configuration = app.ApplicationServices.GetService<TelemetryConfiguration>();

            configuration.DisableTelemetry = (EnvUtils.IsDevelopmentEnvironment || EnvUtils.IsSdkEnvironment);
            // Debug tracing of telemetry follows the same switch, so development and SDK
            // environments get neither.
            TelemetryDebugWriter.IsTracingDisabled = configuration.DisableTelemetry;

            return app;
        }

        public static IApplicationBuilder UseOblatecIoCAndDB(this IApplicationBuilder app, ILoggerFactory loggerFactory)
        {
            var dam = app.ApplicationServices.GetService<IDataAccessManager>();

            // A scope is created so that services registered as scoped can be resolved outside a
            // request; they are disposed when the block ends.
            using (var scope = app.ApplicationServices.CreateScope())
            {
                var model = scope.ServiceProvider.GetService<Datamodel>();
                var settings = scope.ServiceProvider.GetService<OblatecSettings>();

                // The DBMS check is an exact, case-sensitive match on "SQLITE".
                if (EnvUtils.IsOnPremisesEnvironment ||
                    EnvUtils.IsDevelopmentEnvironment ||
                    settings.Database.DBMS == "SQLITE")
                {
                    var upgradeCommand = new UpgradeCommand(new Options(settings.DDLConnectionString, settings.Database.DBMS, null, model, false, settings.Instance.URIBase, false));
                    upgradeCommand.Execute();
                }

                if (EnvUtils.IsSdkEnvironment || EnvUtils.IsDevelopmentEnvironment)
                {
                    SeedService seedService = scope.ServiceProvider.GetService<SeedService>();
                    // Blocks on the async seeding so it finishes before startup goes on; every
                    // seeded account gets the password "12345678".
                    seedService.SeedUsers("12345678").GetAwaiter().GetResult();
                    seedService.SeedDeptsAndRLS();
                }

                // The E2E key is added only when E2E tests are allowed and a non-empty key is
                // configured.
                if (settings.Instance.AllowE2ETests && !string.IsNullOrEmpty(settings.Instance.E2EKey))
                {
                    var apiKeyManager = scope.ServiceProvider.GetService<IApiKeyManager>();
                    apiKeyManager.AddE2EKey(settings.Instance.E2EKey);
                }
                
                var appManager = scope.ServiceProvider.GetService<AppManager>();
                appManager.BootstrapApps(EnvUtils.IsOnPremisesEnvironment || EnvUtils.IsSdkEnvironment, EnvUtils.IsProductionEnvironment);

                // This runs after the upgrade above, so the column lists loaded into the model
                // reflect any schema changes just applied.
                using (IDatabaseAdapter adapter = dam.CreateAdapter())
                {
                    var databaseModel = adapter.LoadDatabaseTables();
                    model.UpdateTableColumns(databaseModel.Tables);
                    model.UpdateViewColumns(databaseModel.Views);

                    var repo = scope.ServiceProvider.GetService<SettingsRepository>();
                    model.DataAccess = repo.GetDataAccess();
                    repo.LoadResources();
                }
            }
            return app;
        }
    }
}
