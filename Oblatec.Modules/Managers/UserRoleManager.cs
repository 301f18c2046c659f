/*
 * Grants a role to a single user or to a whole department by writing rows into the role access
 * matrix, then asks the user manager to refresh everyone the grant touches. AssignUser turns the
 * model's project and department lists into scopes and loads the rows this grantee already has for
 * the role. It adds only the scopes that are missing, saves them in one call, logs who made the
 * change and then refreshes the users.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;

namespace Oblatec.Modules.Managers
{
    /// <summary>
    /// Gives users or departments roles, kept in RLS_RoleAccessMatrix.
    /// </summary>
    public class UserRoleManager
    {
        private readonly IOblatecUserManager _users;
        private readonly IDataAccessManager _dam;
        private readonly ICurrentUserAccessor _currentUserAccessor;
        private readonly ILogger<UserRoleManager> _logger;

        public UserRoleManager(IOblatecUserManager users, IDataAccessManager dam, ICurrentUserAccessor currentUserAccessor, ILogger<UserRoleManager> logger)
        {
            _users = users;
            _dam = dam;
            _currentUserAccessor = currentUserAccessor;
            _logger = logger;
        }

        /// <summary>
        /// One matrix row per scoped project and department, or one unscoped row; rows the user or
        /// department already has are kept. The users concerned are refreshed.
        /// </summary>
        public void AssignUser(UserRoleModel model)
        {
            // Each project ID becomes a scope with no department, and each department ID becomes a
            // scope with no project. If both lists are null or empty, DefaultIfEmpty yields a
            // single (null, null) scope, so the grant is unscoped. For example, ProjectIDs
            // ["P1","P2"] and DepartmentIDs ["D1"] give (P1,null), (P2,null) and (null,D1).
            var scopes = (model.ProjectIDs ?? new List<string>()).Select(p => (Project: p, Department: (string)null))
                .Concat((model.DepartmentIDs ?? new List<string>()).Select(d => (Project: (string)null, Department: d)))
                .DefaultIfEmpty((Project: null, Department: null));

            using (var db = _dam.CreateEFContext())
            {
                // Existing rows must match role, UserID and DepartmentID together. They are loaded
                // once, before any row is added.
                var existing = db.RoleAccessMatrix.Where(r => r.Role == model.Name && r.UserID == model.UserID && r.DepartmentID == model.DepartmentID).ToList();
                // A scope is skipped when a saved row has exactly the same project and department
                // scope, so repeating a call adds nothing. Scopes left out of the model are not
                // removed.
                foreach (var scope in scopes.Where(s => !existing.Any(r => r.ScopedProjectID == s.Project && r.ScopedDepartmentID == s.Department)))
                {
                    db.RoleAccessMatrix.Add(new RoleAccessMatrix
                    {
                        Role = model.Name,
                        UserID = model.UserID,
                        DepartmentID = model.DepartmentID,
                        ScopedProjectID = scope.Project,
                        ScopedDepartmentID = scope.Department
                    });
                }
                // The rows are stored before logging and refreshing. If saving throws, nothing is
                // logged and no user is refreshed.
                db.SaveChanges();

                // With a null logger nothing is logged and the arguments are not evaluated.
                // Otherwise the acting user's ID is read from the current user accessor.
                _logger?.LogInformation("Role {Role} given to {User}{Department} by {By}", model.Name, model.UserID, model.DepartmentID, _currentUserAccessor.CurrentUser.ID);
                // A non-null UserID refreshes only that user. Otherwise the grant is treated as a
                // department grant, and every user whose DepartmentID matches is refreshed,
                // queried while the context is still open.
                if (model.UserID != null)
                    _users.Refresh(model.UserID);
                else
                    _users.Refresh(db.Users.Where(u => u.DepartmentID == model.DepartmentID).Select(u => u.ID).ToList());
            }
        }
    }
}
