/*
 * Carries one role assignment for a user, optionally scoped to a department and to lists of
 * project and department IDs. The setters normalise on every assignment, including through the
 * constructor: the role name is trimmed, user and department IDs are trimmed and upper-cased, and
 * null stays null.
 */
using System.Collections.Generic;

namespace Oblatec.Modules.Managers
{
    public class UserRoleModel
    {
        private string userID;
        private string departmentID;
        private string name;

        public UserRoleModel(string roleName, string userID, string departmentID = null, List<string> projectIDs = null, List<string> departmentIDs = null)
        {
            Name = roleName;
            UserID = userID;
            DepartmentID = departmentID;
            ProjectIDs = projectIDs;
            DepartmentIDs = departmentIDs;
        }

        public string Name{ get => name;
            set => name = value?.Trim(); 
        }
        public string DepartmentID { get => departmentID; 
            set => departmentID = value?.Trim().ToUpperInvariant(); 
        }
        public string UserID { get => userID; 
            set => userID = value?.Trim().ToUpperInvariant(); 
        }
        
        /// <summary>
        /// The ID lists are kept as given, without the trimming or upper-casing applied to the
        /// single IDs.
        /// </summary>
        public List<string> ProjectIDs { get; set; }
        public List<string> DepartmentIDs { get; set; }
    }
}
