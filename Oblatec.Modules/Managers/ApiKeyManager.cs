using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Oblatec.Core.Common;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;

namespace Oblatec.Modules.Managers
{
    /// <summary>
    /// API keys of users, kept only as hashes. A key without a scope is valid for every scope. The
    /// key of a request is read from the X-API-Key header.
    /// </summary>
    public class ApiKeyManager : IApiKeyManager
    {
        public const string HEADER = "X-API-Key";
        private const string ACTIVE = "Active";
        private const string REVOKED = "Revoked";

        private readonly IDataAccessManager _dam;
        private readonly IApiKeyHasher _hasher;
        private readonly IOblatecUserManager _users;
        private readonly ICurrentUserAccessor _currentUserAccessor;

        public ApiKeyManager(IDataAccessManager dam, IApiKeyHasher hasher, IOblatecUserManager users, ICurrentUserAccessor currentUserAccessor)
        {
            _dam = dam;
            _hasher = hasher;
            _users = users;
            _currentUserAccessor = currentUserAccessor;
        }

        /// <summary>
        /// The end-to-end test key of the settings, held by the bootstrap admin.
        /// </summary>
        public void AddE2EKey(string key)
        {
            if (FindKey(key) == null)
                Add(new ApiKey { Name = "E2E", UserID = User.BOOTSTRAP_USER_ID }, key);
        }

        /// <summary>
        /// Stores a new key for the input's user (the current user when none is given) and returns
        /// the key; only its hash is kept.
        /// </summary>
        public string AddKey(ApiKey input)
        {
            var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (string.IsNullOrEmpty(input.UserID))
                input.UserID = _currentUserAccessor.CurrentUser.ID;
            Add(input, key);
            return key;
        }

        public void DeleteKey(string id)
        {
            using var db = _dam.CreateEFContext();
            db.ApiKeys.RemoveRange(db.ApiKeys.Where(k => k.ID == id));
            db.SaveChanges();
        }

        public List<ApiKey> GetAllKeys()
        {
            using var db = _dam.CreateEFContext();
            return db.ApiKeys.ToList();
        }

        public User GetUserForKey(string key, string forScope = null)
        {
            var apiKey = FindKey(key, forScope);
            return apiKey == null ? null : _users.Find(apiKey.UserID);
        }

        /// <summary>
        /// The stored keys with the given ones (all when none are given) as they are now.
        /// </summary>
        public List<ApiKey> RefreshApiKeys(List<ApiKey> apiKeys = null)
        {
            var all = GetAllKeys();
            return apiKeys == null ? all : all.Where(k => apiKeys.Any(a => a.ID == k.ID)).ToList();
        }

        public void RevokeKey(string id)
        {
            using var db = _dam.CreateEFContext();
            foreach (var key in db.ApiKeys.Where(k => k.ID == id))
                key.Status = REVOKED;
            db.SaveChanges();
        }

        public bool ValidateKey(string key, string forScope = null)
        {
            return FindKey(key, forScope) != null;
        }

        public void ValidateRequest(HttpRequest request, string scope)
        {
            if (!ValidateKey(request.Headers[HEADER], scope))
                throw new UserMessageException(ErrorCode.SecurityError, "The API key is missing or not valid for " + scope + ".");
        }

        private void Add(ApiKey apiKey, string key)
        {
            using var db = _dam.CreateEFContext();
            apiKey.ID = db.CreateID<ApiKey>();
            apiKey.Hash = _hasher.CreateHash(key);
            apiKey.Status = ACTIVE;
            db.ApiKeys.Add(apiKey);
            db.SaveChanges();
        }

        private ApiKey FindKey(string key, string forScope = null)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            var hash = _hasher.CreateHash(key);
            using var db = _dam.CreateEFContext();
            var apiKey = db.ApiKeys.FirstOrDefault(k => k.Hash == hash && k.Status == ACTIVE);
            return apiKey != null && (forScope == null || string.IsNullOrEmpty(apiKey.Scope) || apiKey.Scope == forScope) ? apiKey : null;
        }
    }
}
