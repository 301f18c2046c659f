/*
 * Declares how an API key is turned into a hash and how a key is checked against a stored hash.
 */
using Microsoft.AspNetCore.Http;
using Oblatec.Core.DataAccess;

namespace Oblatec.Core.Common.Interfaces
{
    public interface IApiKeyHasher
    {
        string CreateHash(string key);

        bool VerifyHash(string hash, string key);
   }
}
