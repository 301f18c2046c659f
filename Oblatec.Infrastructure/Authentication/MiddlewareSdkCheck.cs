using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Oblatec.Core.Utils;

namespace Oblatec.Infrastructure.Authentication
{
    /// <summary>
    /// An SDK instance runs on a developer's machine and serves that machine only: in the SDK
    /// environment a request from another address is refused with 403.
    /// </summary>
    public class MiddlewareSdkCheck
    {
        private readonly RequestDelegate _next;

        public MiddlewareSdkCheck(RequestDelegate next)
        {
            _next = next;
        }

        public Task InvokeAsync(HttpContext context)
        {
            var remote = context.Connection.RemoteIpAddress;
            if (EnvUtils.IsSdkEnvironment && remote != null && !IPAddress.IsLoopback(remote))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return Task.CompletedTask;
            }
            return _next(context);
        }
    }
}
