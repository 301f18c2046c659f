// Stand-in for the sign-in host (the token issuer), which is not rebuilt here. POST
// /connect/token with the form fields username (a user's e-mail) and password checks the password
// of the account and answers {"access_token": ...}: a JWT signed with Security.TokenKey whose sub
// is the user's ID and whose email is the account's e-mail.
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Routing;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.Settings;
using Oblatec.Infrastructure.Identity;

namespace Oblatec.Stubs.SignIn
{
    public static class SignInStandIn
    {
        public static IEndpointRouteBuilder MapSignInStandIn(this IEndpointRouteBuilder endpoints)
        {
            endpoints.MapPost("/connect/token", async (HttpRequest request, UserManager<ApplicationUser> accounts, IOblatecUserManager users, OblatecSettings settings) =>
            {
                var form = await request.ReadFormAsync();
                var account = await accounts.FindByEmailAsync(form["username"].ToString());
                if (account == null || !await accounts.CheckPasswordAsync(account, form["password"].ToString()))
                    return Results.Unauthorized();

                var user = users.Find(account.Email);
                var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
                {
                    Subject = new ClaimsIdentity(new[] { new Claim("sub", user?.ID ?? account.Email), new Claim("email", account.Email) }),
                    Expires = DateTime.UtcNow.AddHours(8),
                    SigningCredentials = new SigningCredentials(SigningKey(settings), SecurityAlgorithms.HmacSha256)
                });
                return Results.Json(new Dictionary<string, string> { { "access_token", token } });
            }).AllowAnonymous();
            return endpoints;
        }

        private static SymmetricSecurityKey SigningKey(OblatecSettings settings)
        {
            return new SymmetricSecurityKey(Encoding.UTF8.GetBytes(settings.Security.TokenKey));
        }
    }
}
