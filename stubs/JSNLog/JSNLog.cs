// Stand-in for the JSNLog package, which is not served here: the three members the program calls.
// Browser log entries posted to /jsnlog.logger ({"r": request id, "lg": [{"l": level, "m":
// message, "n": logger, "t": time}]}) are written through ILogger in the configured format.
using System.Collections.Generic;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace JSNLog
{
    /// <summary>
    /// The real JSNLog configuration has many more options; this one honours only
    /// serverSideMessageFormat.
    /// </summary>
    public class JsnlogConfiguration
    {
        /// <summary>
        /// %userAgent, %logger, %userHostAddress, %requestId, %message and %jsonmessage are
        /// replaced by the entry's values.
        /// </summary>
        public string serverSideMessageFormat { get; set; } = "%message";
    }

    public class LoggingAdapter
    {
        private readonly ILoggerFactory _loggerFactory;

        public LoggingAdapter(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
        }

        public void Log(string loggerName, LogLevel level, string message)
        {
            _loggerFactory.CreateLogger(string.IsNullOrEmpty(loggerName) ? "JSNLog" : loggerName).Log(level, "{Message}", message);
        }
    }

    public static class JSNlogExtensions
    {
        public const string PATH = "/jsnlog.logger";

        public static IApplicationBuilder UseJSNLog(this IApplicationBuilder app, LoggingAdapter adapter, JsnlogConfiguration configuration)
        {
            return app.Use(async (context, next) =>
            {
                if (!HttpMethods.IsPost(context.Request.Method) || !context.Request.Path.Equals(PATH))
                {
                    await next(context);
                    return;
                }

                var body = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                foreach (JObject entry in body["lg"] ?? new JArray())
                {
                    var message = entry["m"];
                    var text = new Dictionary<string, string>
                    {
                        { "%userAgent", context.Request.Headers.UserAgent.ToString() },
                        { "%logger", entry.Value<string>("n") },
                        { "%userHostAddress", context.Connection.RemoteIpAddress?.ToString() },
                        { "%requestId", body.Value<string>("r") },
                        { "%jsonmessage", message?.ToString(Newtonsoft.Json.Formatting.None) },
                        { "%message", message?.Type == JTokenType.String ? message.Value<string>() : message?.ToString(Newtonsoft.Json.Formatting.None) },
                    };
                    var formatted = configuration.serverSideMessageFormat;
                    foreach (var field in text)
                        formatted = formatted.Replace(field.Key, field.Value);
                    adapter.Log(entry.Value<string>("n"), Level(entry.Value<int?>("l") ?? 4000), formatted);
                }
                context.Response.StatusCode = StatusCodes.Status200OK;
            });
        }

        private static LogLevel Level(int level)
        {
            if (level <= 1000) return LogLevel.Trace;
            if (level <= 2000) return LogLevel.Debug;
            if (level <= 3000) return LogLevel.Information;
            if (level <= 4000) return LogLevel.Warning;
            if (level <= 5000) return LogLevel.Error;
            return LogLevel.Critical;
        }
    }
}
