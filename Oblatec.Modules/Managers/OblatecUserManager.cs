/*
 * Looks users up by ID, e-mail or alias, and loads each one from a new EF context with its access
 * matrices and permissions. The loaded object is cached under each of those keys. Create and
 * Update write through their own context, drop the cached entries with Refresh, then read back
 * through Find, so callers get the stored state. BootstrapAdmin is built on Find, Create and
 * Update.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;

namespace Oblatec.Modules.Managers
{
    /// <summary>
    /// The MD_User rows with their department, project and role matrices and the permissions of
    /// their roles, kept in memory once loaded; Refresh reloads them after a change.
    /// </summary>
    public class OblatecUserManager : IOblatecUserManager
    {
        private readonly IDataAccessManager _dam;
        /// <summary>
        /// Keys ignore case, and one User object sits under its ID, e-mail and alias, so all three
        /// keys share a single instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, User> _users = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);

        public OblatecUserManager(IDataAccessManager dam)
        {
            _dam = dam;
        }

        /// <summary>
        /// The user whose ID, e-mail or alias this is; null when there is none.
        /// </summary>
        public User Find(string idOrEmailOrAlias)
        {
            if (string.IsNullOrEmpty(idOrEmailOrAlias))
                return null;
            if (_users.TryGetValue(idOrEmailOrAlias, out var cached))
                return cached;

            var key = idOrEmailOrAlias.ToLowerInvariant();
            using var db = _dam.CreateEFContext();
            // Both sides are lowercased, and the ID is tried first, then the e-mail, then the
            // alias, so a value that is one user's ID and another's e-mail resolves to the ID's
            // owner.
            var user = db.Users.FirstOrDefault(u => u.ID.ToLower() == key)
                ?? db.Users.FirstOrDefault(u => u.Email.ToLower() == key)
                ?? db.Users.FirstOrDefault(u => u.Alias.ToLower() == key);
            return user == null ? null : Load(db, user);
        }

        public User Create(User user)
        {
            using (var db = _dam.CreateEFContext())
            {
                // An ID that is already set is kept, as with the bootstrap admin's fixed ID.
                if (string.IsNullOrEmpty(user.ID))
                    user.ID = db.CreateID<User>();
                db.Users.Add(user);
                db.SaveChanges();
            }
            // Drops any cached entry so that the Find below reads the row back and loads its
            // matrices.
            Refresh(user.ID);
            return Find(user.ID);
        }

        /// <summary>
        /// Copies the given user's own fields onto the stored row.
        /// </summary>
        public User Update(User user)
        {
            using (var db = _dam.CreateEFContext())
            {
                // Single throws when no row has this ID.
                var stored = db.Users.Single(u => u.ID == user.ID);
                stored.Name = user.Name;
                stored.Email = user.Email;
                stored.Phone = user.Phone;
                stored.Alias = user.Alias;
                stored.IsActive = user.IsActive;
                stored.IsAdmin = user.IsAdmin;
                stored.CustomerID = user.CustomerID;
                // An empty DepartmentID keeps the stored department instead of clearing it.
                if (!string.IsNullOrEmpty(user.DepartmentID))
                    stored.DepartmentID = user.DepartmentID;
                db.SaveChanges();
            }
            Refresh(user.ID);
            return Find(user.ID);
        }

        /// <summary>
        /// Makes the user with this e-mail an active admin, creating the bootstrap admin when there
        /// is none.
        /// </summary>
        public User BootstrapAdmin(string email)
        {
            // Find also matches IDs and aliases, so an existing user whose ID or alias equals the
            // e-mail is promoted instead.
            var user = Find(email);
            if (user == null)
                return Create(new User { ID = User.BOOTSTRAP_USER_ID, Name = email, Email = email, IsActive = true, IsAdmin = true });
            user.IsActive = true;
            user.IsAdmin = true;
            return Update(user);
        }

        public void Refresh(string userId)
        {
            Refresh(new[] { userId });
        }

        public void Refresh(IEnumerable<string> userId)
        {
            foreach (var id in userId.ToList())
            {
                foreach (var key in _users.Where(u => u.Value.ID.Equals(id, StringComparison.OrdinalIgnoreCase)).Select(u => u.Key).ToList())
                    _users.TryRemove(key, out _);
            }
        }

        private User Load(OblatecDBContext db, User user)
        {
            user.DeptAccessMatrix = db.DeptAccessMatrix.Where(d => d.UserID == user.ID).ToList();
            // Project rows granted to the user or to the user's department.
            user.ProjectAccessMatrix = db.ProjectAccessMatrix.Where(p => p.UserID == user.ID || (p.DepartmentID != null && p.DepartmentID == user.DepartmentID)).ToList();
            // Role rows granted to the user directly, or to the whole department (rows with no
            // UserID).
            user.RoleAccessMatrix = db.RoleAccessMatrix.Where(r => r.UserID == user.ID || (r.UserID == null && r.DepartmentID == user.DepartmentID)).ToList();
            var roles = user.RoleAccessMatrix.Select(r => r.Role).Distinct().ToList();
            // The distinct permission IDs of every role found above.
            user.Permissions = db.PermissionMatrix.Where(p => roles.Contains(p.UserRoleID)).Select(p => p.PermissionID).Distinct().ToList();
            user.RefreshProperties();

            foreach (var key in new[] { user.ID, user.Email, user.Alias }.Where(k => !string.IsNullOrEmpty(k)))
                _users[key] = user;
            return user;
        }
    }
}
