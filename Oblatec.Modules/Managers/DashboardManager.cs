/*
 * Serves dashboards to the current user and writes changes to them through an Entity Framework
 * context. Reads go through GetAllCached, which keeps the active database dashboards in a shared
 * memory cache under one key. On load it parses each dashboard's share JSON into upper-cased
 * lists, and on every call it appends the dashboards supplied by AppManager. GetAll then filters
 * that list by ownership and by sharing on user, role, department and project. Delete and Update
 * check ownership first; all writes save and then remove the cache entry, so the next read reloads
 * from the database.
 */
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Modules.Apps;
using System.Collections.Generic;
using System.Linq;

namespace Oblatec.Modules.Managers
{
    /*
     * This class handles all write requests for dashboards. The GetAll/Get functions use a memory cache to get dashboards,
     * but make sure to call ClearCache() every time you make a change to the cached entities. Everytime a change is made
     * the cache will be updated upon the next request, and any other routes will have immediate access to the same dashboard changes
     * since the cached is shared.
     */
    public class DashboardManager
    {
        private readonly IDataAccessManager _dam;
        private readonly ICurrentUserAccessor _currentUserAccessor;
        private readonly IMemoryCache _cache;
        private readonly AppManager _apps;

        /// <summary>
        /// Cache key for the list of active database dashboards. The next four constants are the
        /// keys read from a dashboard's share JSON.
        /// </summary>
        private const string CACHE_ALL = "ALL_DASHBOARDS";
        private const string SHARES_USER_IDS = "userIDs";
        private const string SHARES_DEPARTMENT_IDS = "departmentIDs";
        private const string SHARES_PROJECT_IDS = "projectIDs";
        private const string SHARES_USER_ROLES = "userRoles";
        
        public DashboardManager(IDataAccessManager dam, ICurrentUserAccessor currentUserAccessor, IMemoryCache cache, AppManager apps)
        {
            _dam = dam;
            _currentUserAccessor = currentUserAccessor;
            _cache = cache;
            _apps = apps;
        }

        /// <summary>
        /// Admins, or callers passing onlyOwn false, get every dashboard. Everyone else gets only
        /// the dashboards they own or that are shared to them.
        /// </summary>
        public List<Dashboard> GetAll(bool onlyOwn = true)
        {
            var user = _currentUserAccessor.CurrentUser;
            IEnumerable<string> userRoles = user.Roles.Select(r => r.Role.ToUpperInvariant());
            List<Dashboard> dashboards = GetAllCached();

            if (user.IsAdmin || !onlyOwn)
            {
                return dashboards;
            }

            return dashboards.Where(d =>
            {
                // The share lists hold upper-cased values from SetDashboardShare, which is why the
                // user's roles are upper-cased above before comparing.
                List<string> roles = d.DashboardShares.UserRoles;
                // If the user owns the dashboard or it is shared to them, allow
                if (d.UserID == user.ID || d.DashboardShares.UserIDs.Contains(user.ID, System.StringComparer.InvariantCultureIgnoreCase) || roles.Contains("USER"))
                    return true;

                // When departments or projects are given, listed roles narrow the share: the user
                // needs one of those roles scoped to a listed department or project. With no roles
                // listed, plain membership of a listed department or project is enough.
                bool departmentIDsAreGiven = d.DashboardShares.DepartmentIDs.Any();
                bool projectIDsAreGiven = d.DashboardShares.ProjectIDs.Any();

                // Handle the case where only roles were specified in dashboards sharing (no departments or projects given)
                if (!departmentIDsAreGiven && !projectIDsAreGiven)
                    return roles.Intersect(userRoles).Any();

                bool rolesAreIncluded = roles.Any();
                // Example: a share with departmentIDs [D1] and userRoles [MANAGER] admits a user
                // whose Manager role lists D1. It does not admit a member of D1 who lacks that
                // role.
                var userRolesDeptScope = user.Roles.Where(r => r.DepartmentIDs.Intersect(d.DashboardShares.DepartmentIDs).Any()).Select(r => r.Role.ToUpperInvariant());
                bool rolesAvailableOnDepts = userRolesDeptScope.Intersect(roles).Any();
                bool userMemberOfDept = d.DashboardShares.DepartmentIDs.Intersect(user.User.Departments.Select(dept => dept.ID)).Any();

                // Handle the case where only departments were specified in dashboards sharing (no roles or projects given)
                if (departmentIDsAreGiven && !projectIDsAreGiven)
                    return rolesAreIncluded ? rolesAvailableOnDepts : userMemberOfDept;

                var userRolesProjScope = user.Roles.Where(r => r.ProjectIDs.Intersect(d.DashboardShares.ProjectIDs).Any()).Select(r => r.Role.ToUpperInvariant());
                bool rolesAvailableOnProjs = userRolesProjScope.Intersect(roles).Any();
                bool userMemberOfProj = d.DashboardShares.ProjectIDs.Intersect(user.User.Projects.Select(p => p.ID)).Any();

                // Handle the case where only projects were specified in dashboards sharing (no departments nor roles given)
                if (!departmentIDsAreGiven && projectIDsAreGiven)
                    return rolesAreIncluded ? rolesAvailableOnProjs : userMemberOfProj;

                // Handle the case where scoped departments and projects are specified
                if (departmentIDsAreGiven && projectIDsAreGiven)
                    return rolesAreIncluded ? rolesAvailableOnProjs || rolesAvailableOnDepts : userMemberOfProj || userMemberOfDept;

                // The four branches above cover every combination of the two flags.
                return false;
            }).ToList();
        }

        /// <summary>
        /// Searches only the dashboards visible to the current user, so a dashboard that exists but
        /// is not shared with them gives null.
        /// </summary>
        public Dashboard Get(string id)
        {
            return GetAll().FirstOrDefault(d => d.ID == id);
        }

        /// <summary>
        /// Soft delete. GetOwned throws if the dashboard is not found, or if the user neither owns
        /// it nor is an admin. The status becomes Discarded, and the cache reload skips such rows
        /// because it loads only Active ones.
        /// </summary>
        public void Delete(string id)
        {
            GetOwned(id);
            using var context = _dam.CreateEFContext();
            Dashboard dashboard = context.Dashboards.First(d => d.ID == id);
            dashboard.Status = "Discarded";
            context.SaveChanges();
            ClearCache();
        }

        /// <summary>
        /// The new row gets its ID from the context and Active status. Clearing the cache before
        /// Get forces a reload from the database, which then includes the new row.
        /// </summary>
        public Dashboard Create(JObject newDashboard)
        {
            using var context = _dam.CreateEFContext();
            var dashboard = new Dashboard
            {
                ID = context.CreateID<Dashboard>(),
                Status = "Active"
            };

            SetValue(dashboard, newDashboard);

            context.Dashboards.Add(dashboard);
            context.SaveChanges();
            ClearCache();
            return Get(dashboard.ID);
        }

        /// <summary>
        /// The dashboard ID comes from the payload's id property, and only its owner or an admin
        /// may change it.
        /// </summary>
        public Dashboard Update(JObject updatedDashboard)
        {
            var id = updatedDashboard.Value<string>("id");

            GetOwned(id);

            using var context = _dam.CreateEFContext();
            Dashboard dashboard = context.Dashboards.First(d => d.ID == id);

            SetValue(dashboard, updatedDashboard);

            context.SaveChanges();
            ClearCache();
            return Get(id);
        }

        /// <summary>
        /// Name and description are always overwritten, with null when missing, and missing widgets
        /// become an empty JSON array. Shares are replaced only when the shares object has at least
        /// one known key, so an empty or unrelated shares object keeps the stored sharing.
        /// </summary>
        private Dashboard SetValue(Dashboard dashboard, JObject input)
        {
            dashboard.Name = input.Value<string>("name");
            dashboard.Description = input.Value<string>("description");
            dashboard.Widgets = input["widgets"]?.ToString() ?? "[]";
            JToken sharePart = input["shares"];
            if (sharePart != null && (sharePart[SHARES_USER_IDS] != null || sharePart[SHARES_DEPARTMENT_IDS] != null || sharePart[SHARES_PROJECT_IDS] != null || sharePart[SHARES_USER_ROLES] != null))
            {
                dashboard.Shares = sharePart.ToString();
            }
            return dashboard;
        }

        /// <summary>
        /// Searches all dashboards regardless of sharing, so a dashboard the user cannot see still
        /// gives E5 rather than E6.
        /// </summary>
        private object GetOwned(string id)
        {
            var user = _currentUserAccessor.CurrentUser;
            Dashboard dashboard = GetAll(false).FirstOrDefault(d => d.ID == id);

            if (dashboard == null)
            {
                throw new UserMessageException(ErrorCode.E6); // Not found
            }

            if (dashboard.UserID != user.ID && !user.IsAdmin)
            {
                throw new UserMessageException(ErrorCode.E5); // No permission
            }

            return dashboard;
        }
        /// <summary>
        /// Copies the cached list before appending app dashboards, so those are never stored in the
        /// cache and are fetched afresh on each call.
        /// </summary>
        private List<Dashboard> GetAllCached()
        {
            if (!_cache.TryGetValue(CACHE_ALL, out List<Dashboard> dashboards))
            {
                dashboards = UpdateCacheAndGet();
            }
            var allDashboards = new List<Dashboard>(dashboards);
            allDashboards.AddRange(_apps.GetDashboards());
            return allDashboards;
        }

        private List<Dashboard> UpdateCacheAndGet()
        {
            using var context = _dam.CreateEFContext();
            var dashboards = context.Dashboards.Where(d => d.Status == "Active").ToList();
            SetDashboardShare(dashboards);
            _cache.Set(CACHE_ALL, dashboards);
            return dashboards;
        }

        /// <summary>
        /// Keys missing from the JSON become empty lists, and dashboards with no Shares text are
        /// left untouched.
        /// </summary>
        private void SetDashboardShare(List<Dashboard> dashboards)
        {
            foreach (Dashboard dashboard in dashboards.Where(d => !string.IsNullOrEmpty(d.Shares)))
            {
                JObject shareParts = JObject.Parse(dashboard.Shares);
                dashboard.DashboardShares.UserIDs = shareParts[SHARES_USER_IDS] != null ? shareParts[SHARES_USER_IDS].Values<string>().Select(s => s.ToUpperInvariant()).ToList() : new List<string>();
                dashboard.DashboardShares.DepartmentIDs = shareParts[SHARES_DEPARTMENT_IDS] != null ? shareParts[SHARES_DEPARTMENT_IDS].Values<string>().Select(s => s.ToUpperInvariant()).ToList() : new List<string>();
                dashboard.DashboardShares.ProjectIDs = shareParts[SHARES_PROJECT_IDS] != null ? shareParts[SHARES_PROJECT_IDS].Values<string>().Select(s => s.ToUpperInvariant()).ToList() : new List<string>();
                dashboard.DashboardShares.UserRoles = shareParts[SHARES_USER_ROLES] != null ? shareParts[SHARES_USER_ROLES].Values<string>().Select(s => s.ToUpperInvariant()).ToList() : new List<string>();
            }
        }

        /// <summary>
        /// Must follow every saved change; otherwise reads keep serving the old list until the
        /// entry is replaced.
        /// </summary>
        private void ClearCache()
        {
            _cache.Remove(CACHE_ALL);
        }
    }
}
