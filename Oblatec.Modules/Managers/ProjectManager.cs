/*
 * Manages who may access a project and stores named per-project settings. Public methods open
 * their own adapter and/or EF context and dispose them before returning. Most of them first call a
 * read or write permission check on the project through the adapter. Access grants are
 * ProjectAccessMatrix rows that name either a user or a department together with an access type.
 * After grants change, the user manager is refreshed for the affected user IDs. GetAccessForUser
 * works out one effective level by checking several sources in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Oblatec.Core.Common;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Settings;
using static Oblatec.Core.DataAccess.OblatecDBContext;
using Parameter = System.Data.Common.DbParameter;

namespace Oblatec.Modules.Managers
{
    public class ProjectManager
    {
        /// <summary>
        /// Used to refresh cached user data after grants change and to look up a user other than
        /// the current one.
        /// </summary>
        private readonly IOblatecUserManager _users;
        /// <summary>
        /// Factory for the adapters (permission checks, deletes, raw SQL) and EF contexts (LINQ
        /// queries and saves) that every method creates and disposes itself.
        /// </summary>
        private readonly IDataAccessManager _dam;
        private readonly ICurrentUserAccessor _currentUserAccessor;
        private readonly SettingsRepository _settingsRepository;

        public ProjectManager(IOblatecUserManager users, IDataAccessManager dam, ICurrentUserAccessor currentUserAccessor, SettingsRepository settingsRepository)
        {
            _users = users;
            _dam = dam;
            _currentUserAccessor = currentUserAccessor;
            _settingsRepository = settingsRepository;
        }

        /// <summary>
        /// Throws a UserMessageException when the adapter reports no read access to the "Project"
        /// entity; otherwise it returns silently. Callers rely on the exception to stop before
        /// touching data.
        /// </summary>
        private void CheckReadPermission(string projectID, IDatabaseAdapter adapter)
        {
            if (!adapter.CanRead(projectID, "Project"))
                throw new UserMessageException(ErrorCode.NoProjectWriteAccess, "Cannot update project without access type 'Write'");
        }

        private void CheckWritePermission(string projectID, IDatabaseAdapter adapter)
        {
            if (!adapter.CanWrite(projectID, "Project"))
                throw new UserMessageException(ErrorCode.NoProjectWriteAccess, "Cannot update project without access type 'Write'");
        }

        /// <summary>
        /// The write check runs before the delete, so a caller without write access changes
        /// nothing.
        /// </summary>
        public void Delete(string projectId)
        {
            using (var adapter = _dam.CreateAdapter())
            {
                // check access
                CheckWritePermission(projectId, adapter);

                adapter.DeleteEntity(projectId, "Project");
            }
        }

        /// <summary>
        /// Even though this only reads, it demands write permission on the project.
        /// </summary>
        public IEnumerable<object> GetAccessControlList(string projectId)
        {
            using (var db = _dam.CreateEFContext())
            {
                using (var adapter = _dam.CreateAdapter())
                {
                    // check access
                    CheckWritePermission(projectId, adapter);

                    // Each row becomes an anonymous object with the matching user and department
                    // looked up by ID; either is null when that side of the grant is unset. ToList
                    // runs the query while the context is still open, before the using blocks
                    // dispose it.
                    return db.ProjectAccessMatrix
                        .Where(p => p.ProjectID.Equals(projectId))
                        .Select(p => new
                        {
                            accessType = p.AccessType,
                            userID = p.UserID,
                            departmentID = p.DepartmentID,
                            user = db.Users.FirstOrDefault(u => u.ID == p.UserID),
                            department = db.Departments.FirstOrDefault(d => d.ID == p.DepartmentID)
                        })
                        .ToList();
                }
            }
        }

        public IEnumerable<object> GetUserList(string projectId)
        {
            using (OblatecDBContext db = _dam.CreateEFContext())
            {
                using (var adapter = _dam.CreateAdapter())
                {
                    // check access
                    CheckReadPermission(projectId, adapter);

                    // Unless the data access setting is "DP", project grants are ignored and every
                    // active user is returned.
                    if (_settingsRepository.GetDataAccess() != "DP")
                    {
                        return db.Users.Where(u => u.IsActive).ToList();
                    }

                    // IDs are compared upper-cased and trimmed, matching the form AddAccess
                    // stores.
                    projectId = projectId.Trim().ToUpperInvariant();

                    List<User> users = new List<User>();

                    var accessList = db.ProjectAccessMatrix
                        .Where(p => p.ProjectID.Equals(projectId))
                        .Select(p => new { userID = p.UserID, departmentID = p.DepartmentID })
                        .ToList();

                    var userIDs = accessList.Select(x => x.userID).ToList();

                    var departmentIDs = accessList.Select(x => x.departmentID).ToList();

                    // Users come from two routes: direct grants by user ID and membership of a
                    // granted department. Inactive users are dropped at the end, and Distinct is
                    // applied because one user can match through both routes.
                    users.AddRange(db.Users.Where(u => userIDs.Contains(u.ID)));
                    users.AddRange(db.Users.Where(u => departmentIDs.Contains(u.DepartmentID)));
                    return users.Where(u => u.IsActive).Distinct().ToList();
                }
            }
        }

        public void AddAccess(string projectId, string accessType, string? userID, string? departmentID)
        {
            using (var db = _dam.CreateEFContext())
            {
                using (var adapter = _dam.CreateAdapter())
                {
                    // check access
                    CheckWritePermission(projectId, adapter);

                    // Because && binds tighter than ||, this throws when accessType is empty, or
                    // when both userID and departmentID are empty.
                    if (string.IsNullOrEmpty(accessType) || string.IsNullOrEmpty(userID) && string.IsNullOrEmpty(departmentID))
                    {
                        throw new UserMessageException(ErrorCode.MissingKey, "userID or departmentID or accessType missing from input");
                    }

                    // Together with the check above, exactly one of userID or departmentID is
                    // non-empty past this point.
                    if (!string.IsNullOrEmpty(userID) && !string.IsNullOrEmpty(departmentID))
                    {
                        throw new UserMessageException(ErrorCode.InvalidType, "Only userID OR departmentID can be set");
                    }

                    projectId = projectId.Trim().ToUpperInvariant();
                    accessType = accessType.Trim();
                    // Normalises the case so that any spelling is accepted, e.g. " wRITE " trims
                    // to "wRITE" and becomes "W" + "rite" = "Write".
                    accessType = accessType.ToUpperInvariant()[0] + accessType.Substring(1).ToLowerInvariant();

                    if (accessType != "Read" && accessType != "Write" && accessType != "Admin")
                    {
                        throw new UserMessageException(ErrorCode.InvalidType, $"accessType '{accessType}' invalid", "Must be 'Read', 'Write' or 'Admin'");
                    }

                    // Collects the users whose effective access changes, so that only they are
                    // refreshed in the user manager after the save.
                    List<string> changedUserIDs = new List<string>();

                    // Find existing access from user to project.
                    ProjectAccessMatrix access = null;
                    if (!string.IsNullOrEmpty(userID))
                    {
                        userID = userID.Trim().ToUpperInvariant();
                        access = db.ProjectAccessMatrix.FirstOrDefault(p => p.ProjectID == projectId && p.UserID == userID);

                        changedUserIDs.Add(userID);
                    }

                    if (!string.IsNullOrEmpty(departmentID))
                    {
                        departmentID = departmentID.Trim().ToUpperInvariant();
                        // Only one of the two lookups runs, since only one ID is set. For a
                        // department, the affected users are its members plus the users listed for
                        // it in DeptAccessMatrix; the list may contain duplicates.
                        access = db.ProjectAccessMatrix.FirstOrDefault(p => p.DepartmentID == departmentID && p.ProjectID == projectId);

                        changedUserIDs.AddRange(db.Users.Where(u => u.DepartmentID == departmentID).Select(u => u.ID));
                        changedUserIDs.AddRange(db.DeptAccessMatrix.Where(d => d.DepartmentID == departmentID).Select(u => u.UserID));
                    }

                    // Add new access if none exists.
                    if (access == null)
                    {
                        // A new row stores the normalised ID that was given; the unused ID keeps
                        // its input value, null or empty.
                        access = new ProjectAccessMatrix { ProjectID = projectId, UserID = userID, DepartmentID = departmentID };
                        db.ProjectAccessMatrix.Add(access);
                    }

                    // Set access type on existing or new
                    access.AccessType = accessType;

                    // The save must complete before the refresh so that refreshed users see the
                    // new grant.
                    db.SaveChanges();
                    // Make sure the change of access shows in the cache.
                    _users.Refresh(changedUserIDs);
                }
            }
        }

        /// <summary>
        /// The single ID is matched against both the user and the department columns of the
        /// project's grants.
        /// </summary>
        public void RemoveAccess(string userOrDeptId, string projectId)
        {
            using (var adapter = _dam.CreateAdapter())
            {
                using (var db = _dam.CreateEFContext())
                {
                    // check access
                    CheckWritePermission(projectId, adapter);

                    projectId = projectId.Trim().ToUpperInvariant();
                    userOrDeptId = userOrDeptId.Trim().ToUpperInvariant();

                    // Find existing access
                    var access = db.ProjectAccessMatrix.FirstOrDefault(p => p.ProjectID == projectId && (p.UserID == userOrDeptId || p.DepartmentID == userOrDeptId));

                    // When no grant matches, NotFound is thrown and nothing is deleted.
                    if (access == null)
                    {
                        throw new UserMessageException(ErrorCode.NotFound, "No access exists");
                    }

                    // Delete the access
                    adapter.DeleteAssociatedRecord(access.ID, "ProjectAccessMatrix");
                    // Make sure the removal shows in the cache.
                    _users.Refresh(access.UserID != null ? new[] { access.UserID } : db.Users.Where(u => u.DepartmentID == access.DepartmentID).Select(u => u.ID).ToList());
                }
            }
        }

        /// <summary>
        /// Returns "Write", "Read" or the project's own AccessType, checked in that order of
        /// precedence. Only admins may ask about a user other than the logged-in one.
        /// </summary>
        public string GetAccessForUser(string projectId, string userId)
        {
            // Non-admins may only query their own ID; any other ID throws before the project is
            // fetched.
            if (userId != _currentUserAccessor.CurrentUser.ID && !_currentUserAccessor.CurrentUser.IsAdmin)
            {
                throw new UserMessageException(ErrorCode.NoProjectWriteAccess, "You are not authorized to check access for other users than the logged in user.");
            }

            using (var adapter = _dam.CreateAdapter())
            {
                var project = adapter.FetchEntity(projectId, "Project", false);

                // We will check read-write access for the current user
                string userDepartmentID = _currentUserAccessor.CurrentUser.DepartmentID;
                // Defaults to the current user and their department; both are replaced when
                // another user's ID was given.
                User theUser = _currentUserAccessor.CurrentUser.User;

                // If the userId is other than the current user, we need to fetch that user to get it's id and dept id
                if (userId != _currentUserAccessor.CurrentUser.ID)
                {
                    theUser = _users.Find(userId);
                    userDepartmentID = theUser.DepartmentID;
                }

                // if the access mode is "W", or the user is admin, or the project access type is already write, then access is write
                if ((_settingsRepository.GetDataAccess() == "W" || theUser.IsAdmin) || project.AccessType == "Write")
                    return "Write";

                // check for write access acces
                int writeAccess = CountAccessType(adapter, "Write", projectId, userId, userDepartmentID);

                // A write grant, direct or through the department, outranks a read grant, so write
                // is counted first.
                if (writeAccess > 0)
                    return "Write";

                // check for read access
                int readAccess = CountAccessType(adapter, "Read", projectId, userId, userDepartmentID);

                if (readAccess > 0)
                    return "Read";

                // If not found by neither read or write access. Check to see if the project is public. If so we should return what the access type is (probably "Read").
                return project.AccessType;
            }
        }

        /// <summary>
        /// Requires read permission and throws NotFound instead of returning null when the name
        /// matches no setting.
        /// </summary>
        public ProjectSettings GetSetting(string projectID, string settingName)
        {
            using (var adapter = _dam.CreateAdapter())
            {
                using (var db = _dam.CreateEFContext())
                {
                    CheckReadPermission(projectID, adapter);
                    ProjectSettings value = GetProjectSettings(projectID, settingName, db);

                    if (value == null)
                    {
                        throw new UserMessageException(ErrorCode.NotFound, "No setting with this name exists: " + settingName);
                    }

                    return value;
                }
            }
        }

        /// <summary>
        /// Updates the setting's content if it exists, otherwise creates it. The content, of any
        /// shape, is stored as JSON text.
        /// </summary>
        public ProjectSettings UpsertSetting(string projectID, string settingName, dynamic content)
        {
            using (var adapter = _dam.CreateAdapter())
            {
                using (var db = _dam.CreateEFContext())
                {
                    CheckWritePermission(projectID, adapter);

                    ProjectSettings value = GetProjectSettings(projectID, settingName, db);

                    if (value == null)
                    {
                        // New rows get a generated ID and keep projectID and settingName as
                        // passed, while the lookup ignores case.
                        value = new ProjectSettings() { ID = db.CreateID<ProjectSettings>(), Name = settingName, ProjectID = projectID };
                        db.ProjectSettings.Add(value);
                    }

                    // Both new and existing rows are overwritten with the serialized content
                    // before the single SaveChanges.
                    value.Content = JsonConvert.SerializeObject(content);

                    db.SaveChanges();
                    return value;
                }
            }
        }

        /// <summary>
        /// Name and project ID are compared upper-cased on both sides, so "Theme" and "THEME" find
        /// the same row; the first match is returned, or null.
        /// </summary>
        private ProjectSettings GetProjectSettings(string projectID, string settingName, OblatecDBContext db)
        {
            ProjectSettings value = db.ProjectSettings.FirstOrDefault(ps => ps.Name.ToUpper().Equals(settingName.ToUpper()) && ps.ProjectID.ToUpper().Equals(projectID.ToUpper()));
            return value;
        }

        /// <summary>
        /// Gets the number of access requests matching the specified parameters
        /// </summary>
        /// <param name="accessType">One of 'Read' or 'Write'</param>
        /// <param name="projectId">The project id</param>
        /// <param name="userId">The user id</param>
        /// <param name="departmentId">Department id</param>
        /// <returns>The number of permissions that were available.</returns>
        private int CountAccessType(IDatabaseAdapter adapter, string accessType, string projectId, string userId, string departmentId)
        {
            // Parameters are passed as a flat array of alternating names and values. The dynamic
            // cast lets the int conversion follow the runtime type of the scalar the query
            // returns. A row counts if it matches the project and type and names either the user
            // or the department.
            return (int)(dynamic)adapter.ExecuteScalar(@"
                            SELECT COUNT(*)
                            FROM RLS_ProjectAccessMatrix pac
                            WHERE pac.AccessType = @AccessType
                                    AND pac.ProjectID = @ProjectID
                                    AND (pac.UserID = @RlsUserID OR pac.DepartmentID = @RlsDeptID)",
                                new object[]{"@AccessType", accessType,
                                            "@ProjectID", projectId,
                                            "@RlsUserID", userId,
                                            "@RlsDeptID", departmentId});
        }
    }
}
