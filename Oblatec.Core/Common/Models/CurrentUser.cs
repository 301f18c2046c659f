/*
 * Derives login, admin, active and data-manager flags and identity fields from an optional User,
 * so callers can read them without checking for null first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Oblatec.Core.DataAccess;

namespace Oblatec.Core.Common.Models
{
    /// <summary>
    /// Wraps the signed-in user; with no user every string property returns "[Oblatec]" and lists
    /// come back empty.
    /// </summary>
    public class CurrentUser
    {
        /// <summary>
        /// Every other flag and field depends on this check, so a CurrentUser built with no
        /// arguments reads as logged out.
        /// </summary>
        public bool IsLoggedIn => User != null;

        /// <summary>
        /// IsAdmin and IsActive short-circuit on IsLoggedIn, so they return false instead of
        /// dereferencing a null User.
        /// </summary>
        public bool IsAdmin => IsLoggedIn && User.IsAdmin;

        public bool IsActive => IsLoggedIn && User.IsActive;

        public string ID => IsLoggedIn ? User.ID : "[Oblatec]";
        public string Email => IsLoggedIn ? User.Email : "[Oblatec]";
        public string DepartmentID => IsLoggedIn ? User.DepartmentID : "[Oblatec]";
        public string CustomerID => IsLoggedIn ? User.CustomerID : "[Oblatec]";
        public string Type => IsLoggedIn ? User.Type : "[Oblatec]";

        /// <summary>
        /// The empty fallback lists are created anew on each read, so anything added to them is
        /// lost.
        /// </summary>
        public List<User.RoleScope> Roles => IsLoggedIn ? User.Roles : new List<User.RoleScope>();
        public List<string> Permissions => IsLoggedIn ? User.Permissions : new List<string>();

        /// <summary>
        /// Reads Roles rather than User.Roles, so with no user it scans an empty list and yields
        /// false.
        /// </summary>
        public bool IsDataManager => IsLoggedIn && Roles.Any(r => r.Role == UserRole.DATA_MANAGER);

        public User User { get; }

        /// <summary>
        /// Set only by the constructor and independent of User, so it can hold a value even when
        /// IsLoggedIn is false.
        /// </summary>
        public string PrincipalName { get; private set; }

        public CurrentUser(User user = null, string principalName = null)
        {
            User = user;
            PrincipalName = principalName;
        }
    }
}
