/*
 * Declares API key management: adding regular and E2E keys, deleting, revoking, listing and
 * refreshing keys, resolving a key to its user, and validating a key or an HTTP request,
 * optionally for a scope.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Oblatec.Core.DataAccess;

namespace Oblatec.Core.Common.Interfaces
{
    public interface IApiKeyManager
    {
        void AddE2EKey(string key);
        string AddKey(ApiKey input);
        void DeleteKey(string id);
        List<ApiKey> GetAllKeys();
        User GetUserForKey(string key, string forScope = null);
        List<ApiKey> RefreshApiKeys(List<ApiKey> apiKeys = null);
        void RevokeKey(string id);
        bool ValidateKey(string key, string forScope = null);

        void ValidateRequest(HttpRequest request, string scope);
    }
}
