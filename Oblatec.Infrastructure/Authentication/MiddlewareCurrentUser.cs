/*
 * Runs on every request before the rest of the pipeline and stores the caller in the shared
 * accessor. Without an authenticated principal it tries the API key header, and when the key
 * resolves it builds a claims principal so that later steps see a signed-in user.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess;
using Oblatec.Modules.Events;
using Oblatec.Modules.Managers;

namespace Oblatec.Infrastructure.Authentication
{
    /// <summary>
    /// The signed-in principal (its sub claim, else its e-mail), or the user of an API key, becomes
    /// the current user of the request; an inactive or unknown user leaves it without a user. Each
    /// signed-in request reports the user's log-on.
    /// </summary>
    public class MiddlewareCurrentUser
    {
        private readonly RequestDelegate _next;

        public MiddlewareCurrentUser(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context, ICurrentUserAccessor currentUserAccessor, IOblatecUserManager users, IApiKeyManager apiKeys)
        {
            User user = null;
            string principalName = null;

            if (context.User.Identity?.IsAuthenticated == true)
            {
                principalName = context.User.FindFirstValue("email") ?? context.User.Identity.Name;
                // With no sub claim the lookup falls back to principalName, so a token with only
                // an email claim is looked up by that email.
                user = users.Find(context.User.FindFirstValue("sub") ?? principalName);
            }
            else if (context.Request.Headers.ContainsKey(ApiKeyManager.HEADER))
            {
                user = apiKeys.GetUserForKey(context.Request.Headers[ApiKeyManager.HEADER]);
                if (user != null)
                {
                    principalName = user.Email ?? user.ID;
                    // Replacing context.User makes the key's user appear signed in, with
                    // authentication type ApiKey, to every later middleware and handler.
                    context.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("sub", user.ID), new Claim("email", principalName) }, "ApiKey"));
                }
            }

            // The inactive check runs after both paths, so key users are covered too.
            // principalName is kept, so CurrentUser still carries the name without a user.
            if (user != null && !user.IsActive)
                user = null;
            currentUserAccessor.CurrentUser = new CurrentUser(user, principalName);

            if (user != null)
            {
                var bus = context.RequestServices.GetService<IEventBus>();
                // With no event bus registered, the log-on is not reported and the request still
                // goes on.
                if (bus != null)
                    await bus.SendAsync(new UserLoggedOnEvent { ID = user.ID });
            }

            // Runs only after the log-on event has been sent, so an exception from SendAsync stops
            // the request here.
            await _next(context);
        }
    }
}
