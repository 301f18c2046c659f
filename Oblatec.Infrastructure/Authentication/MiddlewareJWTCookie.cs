using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Oblatec.Infrastructure.Authentication
{
    /// <summary>
    /// A token kept in the access_token cookie is used as the bearer token when the request has no
    /// Authorization header, so plain browser requests and the hub are signed in too.
    /// </summary>
    public class MiddlewareJWTCookie
    {
        public const string COOKIE = "access_token";
        private readonly RequestDelegate _next;

        public MiddlewareJWTCookie(RequestDelegate next)
        {
            _next = next;
        }

        public Task InvokeAsync(HttpContext context)
        {
            if (string.IsNullOrEmpty(context.Request.Headers.Authorization) && context.Request.Cookies.TryGetValue(COOKIE, out var token) && !string.IsNullOrEmpty(token))
                context.Request.Headers.Authorization = "Bearer " + token;
            return _next(context);
        }
    }
}
