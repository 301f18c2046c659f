using System;
using System.Security.Cryptography;
using System.Text;
using Oblatec.Core.Common.Interfaces;

namespace Oblatec.Modules.Managers
{
    /// <summary>
    /// SHA-256 of the key, as hex; keys are random and long, so the hash needs no salt.
    /// </summary>
    public class ApiKeyHasher : IApiKeyHasher
    {
        public string CreateHash(string key)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        }

        public bool VerifyHash(string hash, string key)
        {
            return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(hash ?? ""), Encoding.ASCII.GetBytes(CreateHash(key)));
        }
    }
}
