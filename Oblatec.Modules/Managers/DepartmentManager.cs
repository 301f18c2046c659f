using Microsoft.EntityFrameworkCore;
using Oblatec.Core.Common;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Entities;
using Oblatec.Core.DataAccess.Managers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatec.Modules.Managers
{
    /// <summary>
    /// Every change to a department first requires write permission on that department.
    /// </summary>
    public class DepartmentManager
    {
        private readonly IOblatecUserManager _users;
        private readonly IDataAccessManager _dam;

        public DepartmentManager(IOblatecUserManager users, IDataAccessManager dam)
        {
            _users = users;
            _dam = dam;
        }

        /// <summary>
        /// Throws a UserMessageException to client if user does not have write permission
        /// on department
        /// </summary>
        /// <param name="departmentId"></param>
        /// <param name="adapter"></param>
        void CheckWritePermission(string departmentId, IDatabaseAdapter adapter)
        {
            if (!adapter.CanWrite(departmentId, "Department"))
                throw new UserMessageException(ErrorCode.ACCESS_CONTROL_ERROR,
                    "Cannot update department without access type 'Write'");
        }

        /// <summary>
        /// Deletes department with departmentId
        /// </summary>
        /// <param name="departmentId"></param>
        public void Delete(string departmentId)
        {
            using (var adapter = _dam.CreateAdapter())
            {
                // The permission check runs before the delete, so a caller without write access
                // changes nothing.
                CheckWritePermission(departmentId, adapter);
                adapter.DeleteEntity(departmentId, "Department");
            };
        }

        /// <summary>
        /// Gets a list of all the users with access to this department
        /// </summary>
        /// <param name="departmentId"></param>
        public IEnumerable<object> GetAccessControlList(string departmentId)
        {
            using (var db = _dam.CreateEFContext())
            {
                var result = new List<object>();
                // The user lookup inside the projection runs per matrix row; user is null when no
                // user has that ID.
                result.AddRange(db.DeptAccessMatrix.Where(d => d.DepartmentID.Equals(departmentId))
                    .Select(d => new
                    {
                        isMember = false,
                        accessType = d.AccessType,
                        userID = d.UserID,
                        user = db.Users.FirstOrDefault(u => u.ID == d.UserID)
                    }));
                // Active members of the department are listed as "Write" even if they have no
                // matrix row, so a user can appear twice: once from the matrix and once as a
                // member.
                result.AddRange(db.Users.Where(u => u.IsActive && u.DepartmentID.Equals(departmentId)) // no access, only department
                    .Select(u => new
                    {
                        isMember = true,
                        accessType = "Write",
                        userID = u.ID,
                        user = u
                    }));
                return result;
            }
        }
        
        /// <summary>
        /// Adds access to the department with departmentId for the given user with the given access type (read/write).
        /// Throws if user or access type is missing
        /// </summary>
        /// <param name="departmentId"></param>
        /// <param name="userID"></param>
        /// <param name="accessType"></param>
        public void AddAccess(string departmentId, string userID, string accessType)
        {
            using (var db = _dam.CreateEFContext())
            {
                using (var adapter = _dam.CreateAdapter())
                {
                    CheckWritePermission(departmentId, adapter);

                    // The empty check must come before normalization, because accessType[0] would
                    // throw on an empty string.
                    if (string.IsNullOrEmpty(accessType) || string.IsNullOrEmpty(userID))
                        throw new UserMessageException(ErrorCode.INVALID_DATA,
                            "userID or accessType missing from input");

                    // Ids are trimmed and upper-cased before the lookup and insert, so rows
                    // written here hold the normalized form; the permission check above still uses
                    // the id as passed in.
                    departmentId = departmentId.Trim().ToUpperInvariant();
                    userID = userID.Trim().ToUpperInvariant();
                    accessType = accessType.Trim();
                    // Capitalizes only the first character and lowercases the rest, so " wRiTe "
                    // becomes "Write" and "READ" becomes "Read"; the result is then compared
                    // exactly against "Read" and "Write".
                    accessType = char.ToUpperInvariant(accessType[0]) + accessType.Substring(1).ToLowerInvariant(); // Capitalize first letter

                    if (accessType != "Read" && accessType != "Write")
                        throw new UserMessageException(ErrorCode.INVALID_DATA_FIELD,
                            $"accessType '{accessType}' invalid",
                            $"Must be 'Read' or 'Write'");

                    // An existing row for this user and department is updated rather than
                    // duplicated, so calling this twice only changes AccessType.
                    var access = db.DeptAccessMatrix.FirstOrDefault(d => d.UserID == userID && d.DepartmentID == departmentId);

                    if (access == null) // Create a new row if needed
                    {
                        access = new DeptAccessMatrix()
                        {
                            UserID = userID,
                            DepartmentID = departmentId,
                        };

                        db.DeptAccessMatrix.Add(access);
                    }

                    access.AccessType = accessType; // Set the new access level (insert or on existing)

                    // Saving must come before the refresh so the user is rebuilt from the stored
                    // access level.
                    db.SaveChanges();
                    _users.Refresh(userID); // Refresh the affected user, updating all currently valid tokens
                }
            }
        }

        /// <summary>
        /// Removes access to the department with departmentId for the given user
        /// </summary>
        /// <param name="departmentId"></param>
        /// <param name="userID"></param>
        public void RemoveAccess(string departmentId, string userID)
        {
            using (var db = _dam.CreateEFContext())
            {
                using (var adapter = _dam.CreateAdapter())
                {
                    // The ids are matched as AddAccess stores them, trimmed and upper-cased.
                    departmentId = departmentId.Trim().ToUpperInvariant();
                    userID = userID.Trim().ToUpperInvariant();
                    CheckWritePermission(departmentId, adapter);

                    var access = db.DeptAccessMatrix.FirstOrDefault(d => d.UserID == userID && d.DepartmentID == departmentId);

                    if (access == null)
                        throw new UserMessageException(ErrorCode.NO_DATA_FOUND, "No access exists");

                    // The row is removed through the adapter rather than the EF context, so no
                    // SaveChanges is needed here.
                    adapter.DeleteAssociatedRecord(access.ID, "DeptAccessMatrix");
                    _users.Refresh(userID);
                }
            }
        }
    }
}
