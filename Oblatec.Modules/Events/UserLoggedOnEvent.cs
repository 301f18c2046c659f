/*
 * Records when a user's session last started, keeping one UserLogon row per user ID. A memory
 * cache lets repeated events within 15 minutes skip the database.
 */
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;
using Microsoft.Extensions.Caching.Memory;
using Rebus.Handlers;
using System;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Oblatec.Modules.Events
{
    public class UserLoggedOnEvent
    {
        public string ID { get; set; }
    }

    public class UserLoggedOnHandler : IHandleMessages<UserLoggedOnEvent>
    {
        private readonly IDataAccessManager _dam;
        private readonly IMemoryCache _cache;
        /// <summary>
        /// Keys are this prefix plus the user ID, so ID "u1" gives "UserLoggedOnHandler_u1".
        /// </summary>
        private const string CACHE_KEY = nameof(UserLoggedOnHandler) + "_";

        public UserLoggedOnHandler(IDataAccessManager dam, IMemoryCache cache)
        {
            _dam = dam;
            _cache = cache;
        }

        public Task Handle(UserLoggedOnEvent ev)
        {
            string cacheKey = CACHE_KEY + ev.ID;

            if (_cache.TryGetValue<bool>(cacheKey, out _) == false)
            {
                // Not in our in-memory cache so check it properly in the DB
                using (OblatecDBContext db = _dam.CreateEFContext())
                {
                    UserLogon userLogon = db.UserLogons.FirstOrDefault(x => x.UserID == ev.ID);
                    if (userLogon == null)
                    {
                        userLogon = new UserLogon { UserID = ev.ID };
                        db.UserLogons.Add(userLogon);
                    }
                    userLogon.LastSessionStartedUtc = Core.Now.Utc;

                    db.SaveChanges();
                }
            }
            // The entry is set on every event, hit or miss, so each event pushes its 15-minute
            // expiry forward: events at 0, 10 and 20 minutes write to the database only at 0.
            _cache.Set(cacheKey, true, TimeSpan.FromMinutes(15));

            return Task.CompletedTask;
        }
    }
}
