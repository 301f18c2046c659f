/*
 * Checks two logging paths. In the first, a browser log posted to the JSNLog endpoint must reach
 * the server's loggers in the configured line format. In the second, the request-body middleware
 * must copy a request body into its request telemetry and leave it readable for the next handler.
 * The first test adds an ILoggerProvider that queues every formatted line. The second drives the
 * middleware directly on a bare DefaultHttpContext.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatec.Infrastructure.ApplicationInsights;
using Xunit;

namespace Oblatec.Tests
{
    public class LoggingTests : IClassFixture<OblatecFactory>
    {
        private readonly OblatecFactory _factory;

        public LoggingTests(OblatecFactory factory)
        {
            _factory = factory;
        }

        [Fact]
        public async Task ABrowserLogEntryIsLoggedInTheConfiguredFormat()
        {
            var lines = new ConcurrentQueue<string>();
            // WithWebHostBuilder builds a separate host with the extra provider, leaving the
            // shared fixture's host untouched; the queue is concurrent because log calls can come
            // from other threads.
            var client = _factory.WithWebHostBuilder(b => b.ConfigureServices(s => s.AddSingleton<ILoggerProvider>(new LinesLogger(lines)))).CreateClient();
            client.DefaultRequestHeaders.UserAgent.ParseAdd("TestBrowser/1.0");

            // One entry with level 5000, a message, a logger name and a timestamp, under request
            // ID req1; the assertion below expects this level to be logged as Error.
            var response = await client.PostAsync("/jsnlog.logger", new StringContent("{\"r\":\"req1\",\"lg\":[{\"l\":5000,\"m\":\"page failed\",\"n\":\"ClientLogger\",\"t\":1}]}", Encoding.UTF8, "application/json"));

            response.EnsureSuccessStatusCode();
            // The line starts with the level and category as LinesLogger writes them, followed by
            // the configured format's user agent and logger name.
            Assert.Contains(lines, l => l.StartsWith("Error ClientLogger: TestBrowser/1.0 | ClientLogger | "));
        }

        [Fact]
        public async Task ARequestBodyIsAddedToItsRequestTelemetry()
        {
            var context = new DefaultHttpContext();
            var telemetry = new RequestTelemetry();
            context.Features.Set(telemetry);
            context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes("{\"html\":\"x\"}"));
            // The body's length is given, as a real request would declare it.
            context.Request.ContentLength = context.Request.Body.Length;
            string readAfter = null;

            // The next delegate reads the body only after the middleware has run; getting the full
            // JSON back shows the stream was left readable from its start.
            await new MiddlewareBodyTelemetry(async c => readAfter = await new StreamReader(c.Request.Body).ReadToEndAsync()).InvokeAsync(context);

            Assert.Equal("{\"html\":\"x\"}", telemetry.Properties[MiddlewareBodyTelemetry.PROPERTY]);
            Assert.Equal("{\"html\":\"x\"}", readAfter);
        }

        /// <summary>
        /// Serves as both provider and logger: CreateLogger returns a new instance sharing the
        /// queue but holding the category, and each Log call queues "level category: message".
        /// </summary>
        private class LinesLogger : ILoggerProvider, ILogger
        {
            private readonly ConcurrentQueue<string> _lines;
            private string _category;

            public LinesLogger(ConcurrentQueue<string> lines, string category = null)
            {
                _lines = lines;
                _category = category;
            }

            public ILogger CreateLogger(string categoryName) => new LinesLogger(_lines, categoryName);
            public void Dispose() { }
            public System.IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, System.Exception exception, System.Func<TState, System.Exception, string> formatter)
                => _lines.Enqueue(logLevel + " " + _category + ": " + formatter(state, exception));
        }
    }
}
