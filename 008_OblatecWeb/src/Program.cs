using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Converters;
using Oblatec.Core.Settings;
using Oblatec.Core.Utils;

namespace Oblatec.Web
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            EnvUtils.EnvironmentName = builder.Environment.EnvironmentName;

            var settings = builder.Configuration.GetSection("Oblatec").Get<OblatecSettings>();
            builder.Services.AddSingleton(settings);
            builder.Services.AddScoped<SettingsRepository>();

            builder.Services.AddControllers()
                .AddNewtonsoftJson(options => options.SerializerSettings.Converters.Add(new StringEnumConverter()));

            var app = builder.Build();
            app.MapControllers();
            app.Run();
        }
    }
}
