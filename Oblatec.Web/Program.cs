/*
 * Builds and starts the web host. It reads the Oblatec settings section and registers data access,
 * the in-process Rebus event bus and its handlers, notifications, Identity, JWT bearer
 * authentication and the authorization policies. It then sets up logging, database, routing,
 * authentication and endpoints in that order. One CurrentUserAccessor instance is shared between
 * the DI container and the policy checks. A Database.DBMS of "SQLSERVER" selects SQL Server for
 * both the data access manager and the Identity context, and any other value selects SQLite.
 */
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Converters;
using Oblatec.Core;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.Settings;
using Oblatec.Core.Utils;
using Oblatec.Demo.AssayDM;
using Oblatec.Demo.DemoManager;
using Oblatec.Infrastructure;
using Oblatec.Infrastructure.Authentication;
using Oblatec.Infrastructure.Email;
using Oblatec.Infrastructure.Events;
using Oblatec.Infrastructure.Identity;
using Oblatec.Modules;
using Oblatec.Modules.Events;
using Oblatec.Modules.Managers;
using Oblatec.Modules.Notifications;
using Oblatec.Stubs.SignIn;
using Oblatec.Stubs.Sms;
using Rebus.Config;
using Rebus.Transport.InMem;

namespace Oblatec.Web
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // Set before anything else, so code that reads the environment name later sees it.
            EnvUtils.EnvironmentName = builder.Environment.EnvironmentName;
            var services = builder.Services;

            // Get returns null when the Oblatec section is absent, and the settings are
            // dereferenced right below, so the section must exist.
            var settings = builder.Configuration.GetSection("Oblatec").Get<OblatecSettings>();
            // The same instance is registered and captured by the authorization policies, so both
            // read the same current user.
            var currentUserAccessor = new CurrentUserAccessor();
            services.AddSingleton(settings);
            services.AddSingleton(DatamodelLoader.Load(settings, ("Oblatec.SciQu.datamodel", "Val")));
            services.AddSingleton<ICurrentUserAccessor>(currentUserAccessor);
            if (settings.Database.DBMS == "SQLSERVER")
                services.AddSingleton<IDataAccessManager, SqlServerDataAccessManager>();
            else
                services.AddSingleton<IDataAccessManager, SqliteDataAccessManager>();
            services.AddSingleton<IEventBus, RebusEventBus>();
            // A new in-memory network means events exist only inside this process and are lost on
            // restart.
            services.AddRebus(configure => configure
                .Transport(t => t.UseInMemoryTransport(new InMemNetwork(), "oblatec"))
                .Serialization(s => s.Register(_ => new NewtonsoftMessageSerializer())));
            services.AddRebusHandler<UserLoggedOnHandler>();
            services.AddRebusHandler<EntitiesSavedEventHandler>();
            services.AddRebusHandler<EntityUpdateEventHandler>();
            services.AddRebusHandler<NotificationEventHandler>();
            // SubscriptionManager is created per scope, and it receives every registered
            // ISubscriptionTypeHandler. A new subscription type needs one more registration like
            // the next line, with an ID no other handler uses.
            services.AddScoped<SubscriptionManager>();
            services.AddSingleton<ISubscriptionTypeHandler, NewRequestInInboxHandler>();
            services.AddSingleton<IEmailSender, SmtpEmailSender>();
            // SMS messages are written as files by OutboxSmsSender rather than sent.
            services.AddSingleton<ISmsSender, OutboxSmsSender>();
            services.AddSignalR().AddNewtonsoftJsonProtocol();
            services.AddSingleton<IOblatecUserManager, OblatecUserManager>();
            services.AddSingleton<IApiKeyHasher, ApiKeyHasher>();
            services.AddSingleton<SettingsRepository>();
            services.AddScoped<SeedService>();
            services.AddScoped<IAuthenticator, Authenticator>();
            services.AddMemoryCache();
            services.AddApplicationInsightsTelemetry(builder.Configuration);

            services.AddDbContext<ApplicationDbContext>(options =>
            {
                if (settings.Database.DBMS == "SQLSERVER")
                    options.UseSqlServer(settings.ConnectionString);
                else
                    options.UseSqlite(settings.ConnectionString);
            });
            // Passwords need no lowercase, uppercase or symbol characters. Identity's other
            // password rules, such as the digit and minimum length, still apply.
            services.AddIdentityCore<ApplicationUser>(options =>
            {
                options.Stores.SchemaVersion = IdentitySchemaVersions.Version1;
                options.Password.RequireLowercase = false;
                options.Password.RequireUppercase = false;
                options.Password.RequireNonAlphanumeric = false;
            }).AddEntityFrameworkStores<ApplicationDbContext>().AddDefaultTokenProviders();

            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
            {
                // Claims keep the names they have in the token, such as "sub" and "email", instead
                // of being mapped to long claim type URIs.
                options.MapInboundClaims = false;
                // Issuer and audience are not checked. The signature is verified with the UTF-8
                // bytes of Security.TokenKey, the same key the /connect/token endpoint signs with,
                // and lifetime is still validated by default.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(settings.Security.TokenKey))
                };
            });
            services.AddAuthorization(options =>
            {
                // A plain [Authorize] needs both an authenticated token and a logged-in current
                // user, so a valid token alone is not enough. The accessor must already be filled
                // for the request when the assertion runs.
                options.DefaultPolicy = new AuthorizationPolicyBuilder().RequireAuthenticatedUser()
                    .RequireAssertion(_ => currentUserAccessor.CurrentUser.IsLoggedIn).Build();
                // This policy drops the logged-in check, for endpoints reached before a current
                // user exists.
                options.AddPolicy(Policies.ALLOW_NO_CURRENT_USER, policy => policy.RequireAuthenticatedUser());
                // The admin policies check only the accessor's flags and do not add
                // RequireAuthenticatedUser themselves.
                options.AddPolicy(Policies.IS_ADMIN, policy => policy.RequireAssertion(_ => currentUserAccessor.CurrentUser.IsAdmin));
                options.AddPolicy(Policies.IS_ADMIN_OR_DATA_MANAGER, policy => policy.RequireAssertion(_ => currentUserAccessor.CurrentUser.IsAdmin || currentUserAccessor.CurrentUser.IsDataManager));
            });

            services.AddModules();
            services.AddScoped<ServiceResetDatabase>();
            services.AddScoped<DemoSetupAssayDM>();
            services.AddControllers()
                .AddNewtonsoftJson(options => options.SerializerSettings.Converters.Add(new StringEnumConverter()));

            var app = builder.Build();
            var loggerFactory = app.Services.GetRequiredService<ILoggerFactory>();
            // Logging is set up first, at the level read from Logging:LogLevel:Default.
            app.UseOblatecLogging(loggerFactory, builder.Configuration["Logging:LogLevel:Default"]);
            app.UseOblatecIoCAndDB(loggerFactory);
            // The e-mail listener starts only when an IMAP server is configured.
            if (!string.IsNullOrEmpty(settings.Mail.ImapServer))
                app.UseEmailListener(settings.Mail.ListenerAddress);
            // Routing precedes the authentication and SDK-check middleware, and endpoints are
            // mapped after them, so those middlewares run between endpoint selection and
            // execution.
            app.UseRouting();
            app.UseOblatecAuthentication();
            app.UseSdkCheck();
            app.MapControllers();
            app.MapSignInStandIn();
            // SubscriptionManager pushes notifications to clients connected to this hub path.
            app.MapHub<NotificationHub>("/hubs/notifications");
            app.Run();
        }
    }
}
