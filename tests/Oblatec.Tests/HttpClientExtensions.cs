/*
 * Signs test clients in by posting an email and the shared test password to the token endpoint,
 * then attaching the returned access token as a bearer header.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Oblatec.Tests
{
    static class HttpClientExtensions
    {
        /// <summary>
        /// Sign-in accounts made for the tests use this one password, so TokenFor can send it for
        /// any email.
        /// </summary>
        public const string Password = "12345678";

        /// <summary>
        /// Signs in through the program's sign-in stand-in and sends the token from now on.
        /// </summary>
        public static async Task<HttpClient> SignedInAs(this HttpClient client, string email)
        {
            // The header is set on DefaultRequestHeaders, so every later request from this client
            // is signed in; the same client is returned for chaining.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await client.TokenFor(email));
            return client;
        }

        public static async Task<string> TokenFor(this HttpClient client, string email)
        {
            var response = await client.PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string> { { "username", email }, { "password", Password } }));
            // A refused sign-in throws here, before the body is parsed for a token.
            response.EnsureSuccessStatusCode();
            return JObject.Parse(await response.Content.ReadAsStringAsync()).Value<string>("access_token");
        }
    }
}
