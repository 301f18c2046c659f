using System.IO;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.AspNetCore.Http;

namespace Oblatec.Infrastructure.ApplicationInsights
{
    /// <summary>
    /// Adds the body of a request that carries one to the request's telemetry, as the property
    /// RequestBody; the body is left readable for the rest of the pipeline.
    /// </summary>
    public class MiddlewareBodyTelemetry
    {
        public const string PROPERTY = "RequestBody";
        private readonly RequestDelegate _next;

        public MiddlewareBodyTelemetry(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var telemetry = context.Features.Get<RequestTelemetry>();
            if (telemetry != null && context.Request.ContentLength > 0)
            {
                context.Request.EnableBuffering();
                using (var reader = new StreamReader(context.Request.Body, leaveOpen: true))
                    telemetry.Properties[PROPERTY] = await reader.ReadToEndAsync();
                context.Request.Body.Position = 0;
            }
            await _next(context);
        }
    }
}
