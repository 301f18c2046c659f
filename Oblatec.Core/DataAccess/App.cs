using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatec.Core.DataAccess
{
    public class AppType
    {
        public const string Installed = "installed";
        public const string Demo = "demo";
        public const string Module = "module";

        public const string Core = "core";
        public const string SDK = "sdk";
    }

    /// @name Database.Data-Tables.App
    /// @description The app table
    [Table("Core_App")]
    public class App : PrimaryEntity
    {
        public App()
        {
            EClass = nameof(App);
        }

        /// @name Database.Data-Tables.App.Named-Columns.AppID
        /// @description Namespace.Name
        [StringLength(256)]
        [Column(TypeName = "NVARCHAR(256)")]
        public string AppId { get; set; }

        [StringLength(256)]
        [Column(TypeName = "NVARCHAR(256)")]
        public string Publisher { get; set; }

        [StringLength(256)]
        [Column(TypeName = "NVARCHAR(256)")]
        public string Namespace { get; set; }

        /// @name Database.Data-Tables.App.Named-Columns.Manifest
        /// @description Stores the manifest json with details about the app including required navigation and enabled tables for the app
        [Newtonsoft.Json.JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Manifest { get; set; }
        /// @name Database.Data-Tables.App.Named-Columns.Manifest
        /// @description For some reason attaching DataMember = Manifest in the data contract auto serializes what is in the property
        /// and you end up with a string. We don't want the json as a string, so we alias the field with JRaw to get the actual data
        [NotMapped]
        [JsonProperty("manifest")]
        public JRaw ManifestJson
        {
            // A null column is exposed as the JSON literal null instead of a null JRaw, so the
            // "manifest" key always appears in the output.
            get { return Manifest == null ? new JRaw("null") : new JRaw(Manifest); }
            // Setting JSON null stores the text "null", not a database null; a null JRaw itself
            // would throw here.
            set { Manifest = value.ToString(); }
        }

        /// @name Database.Data-Tables.App.Named-Columns.Resources
        [NotMapped]
        public List<AppResource> Resources { get; set; } = new List<AppResource>();
        /// <summary>
        /// Example: Namespace "Acme" and Name "Reports" give "Acme.Reports".
        /// </summary>
        public override string ToString() => $"{Namespace}.{Name}";

        [NotMapped]
        public string MD5 { get; set; }
        public string AppJs { get; set; }
        [Required]
        public bool IsEnabled { get; set; }
    }

    [Table("Core_AppResource")]
    public class AppResource : AssociatedRecord
    {
        public AppResource() { }
        [NotMapped]
        public string FileName
        {
            get
            {
                // Takes the text after the last '/'; a Route ending in '/' gives an empty name,
                // and a Route with no '/' is returned whole. Route is required, and a null Route
                // throws.
                string[] segments = Route.Split('/');
                return segments[segments.Length - 1];
            }
        }

        [NotMapped]
        public FileContent File { get; set; }

        /// <summary>
        /// The id of the app this resource belongs to
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string AppID { get; set; }

        /// <summary>
        /// Root Relative path, containing filename to resource. This can also be used for a url to external resources,
        /// but FileContent will not be populated
        /// </summary>
        [StringLength(255)]
        [Column(TypeName = "VARCHAR(255)")]
        [Required]
        public string Route { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string FileContentID { get; set; }
    }

    /// @name Database.Data-Tables.User
    /// @description The user table
    [Table("MD_User")]
    public class User : PrimaryEntity
    {
        public static readonly string TYPE_CUSTOMER = "Customer";
        public static readonly string TYPE_ACTIVE_DIRECTORY = "ActiveDirectory";
        public static readonly string BOOTSTRAP_USER_ID = "ADMIN";

        public User()
        {
            EClass = nameof(User);
        }

        /// @name Database.Data-Tables.User.Related-Columns.EmailAddress
        /// @description One of the users email addresses
        [StringLength(256)]
        [Column(TypeName = "NVARCHAR(256)")]
        public string Email { get; set; }

        /// @name Database.Data-Tables.User.Related-Columns.PhoneNumber
        /// @description One of the users phone numbers
        [StringLength(50)]
        [Column(TypeName = "VARCHAR(50)")]
        public string Phone { get; set; }

        /// @name Database.Data-Tables.User.Named-Columns.IsActive
        /// @description Flag that states whether the user account is active or not
        [Required]
        public bool IsActive { get; set; }

        /// @name Database.Data-Tables.User.Named-Columns.IsAdmin
        /// @description Flag that states whether the user is an administrator
        [Required]
        public bool IsAdmin { get; set; }

        /// @name Database.Data-Tables.User.Named-Columns.Barcode
        /// @description Contains a text barcode or RFID used on the instrument to automatically tag this user's access badge.
        [StringLength(50)]
        [Column(TypeName = "NVARCHAR(50)")]
        public string Barcode { get; set; }

        /// @name Database.Data-Tables.User.Named-Columns.CustomerID
        /// @description The linked customer entry if this user is a customer
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string CustomerID { get; set; }

        /// @name Database.Data-Tables.User.Named-Columns.Alias
        /// @description the customer's alias
        [StringLength(256)]
        [Column(TypeName = "NVARCHAR(256)")]
        public string Alias { get; set; }

        /// @name Database.Data-Tables.User.Named-Columns.SendConfirmationEmail
        [NotMapped][JsonIgnore]
        public bool? SendConfirmationEmail { get; set; }

        /// @name Database.Data-Tables.User.Named-Columns.NewPassword
        [NotMapped][JsonIgnore]
        public string NewPassword { get; set; }

        /// @name Database.Data-Tables.User.Named-Columns.UseAzureAD
        [NotMapped][JsonIgnore]
        public bool UseAzureAD { get; set; }

        /// @name Database.Data-Tables.User.Named-Columns.DeptAccessMatrix
        /// @description the department access matrix attached to link to Core_UsersDeptAccess
        /// table allows the following access types into one or more departments
        /// Write - Access to create, read, edit and delete records
        /// Read - Access only to read records
        /// The following properties in ModelAccess: CanRead, CanWrite, CanCreate and CanDelete 
        /// control the access for each table a user has permission to.
        ///
        /// Department access is an OR structure, meaning that a user with no projects 
        /// access but three departments access will only be able to see records in those 
        /// departments they have been assigned to
        [NotMapped]
        [JsonIgnore]
        public List<DeptAccessMatrix> DeptAccessMatrix { get; set; } = new List<DeptAccessMatrix>();

        /// @name Database.Data-Tables.User.Named-Columns.ProjectAccessMatrix
        /// @description the project access matrix attached to link to Core_UsersProjectAccess
        /// table allows the following access types into one or more projects
        /// Write - Access to create, read, edit and delete records
        /// Read - Access only to read records
        /// The following properties in ModelAccess: CanRead, CanWrite, CanCreate and CanDelete 
        /// control the access for each table a user has permission to.
        ///
        /// Projects access is an OR structure, meaning that a user with no department 
        /// access but three project access will only be able to see records in
        /// the projects they have been assigned to
        [NotMapped]
        [JsonIgnore]
        public List<ProjectAccessMatrix> ProjectAccessMatrix { get; set; } = new List<ProjectAccessMatrix>();

        [NotMapped]
        public List<DepartmentScope> Departments { get; private set; }

        /// @name Database.Data-Tables.User.Named-Columns.Projects
        /// @description list of the projects that the user has access to, gets filled on bootstrap to help with logic faster
        [NotMapped]
        public List<ProjectScope> Projects { get; private set; } = new List<ProjectScope>();

        /// @name Database.Data-Tables.User.Named-Columns.Roles
        /// @description A list of roles attached to the user, depending on the value they can be attached to a project, department, neither for system wide or
        /// both for the one row
        ///
        /// Roles are applied in an "OR" structure, meaning a user can have multiple roles on the same object and it will grant all the access, any additional roles
        /// will only add permissions to the user, if there are no rows, the user will not have permission to any Security.Models.View.Permission required object
        /// eg role in one department allows the user to see all projects in that department, a user with no role in assay type but role in project1, will only see project1
        /// from that assay type, but only those in their allowed department(s)
        /// 
        /// RoleScoping has more detail on how roles are applied
        [NotMapped]
        public List<RoleScope> Roles { get; private set; } = new List<RoleScope>();

        [NotMapped]
        [JsonIgnore]
        public List<RoleAccessMatrix> RoleAccessMatrix { get; set; } = new List<RoleAccessMatrix>();

        /// @name Database.Data-Tables.User.Named-Columns.Permissions
        /// @description list of the permissions that the user has access to
        [NotMapped]
        public List<string> Permissions { get; set; } = new List<string>();

        /// <summary>
        /// Rebuilds Departments, Projects and Roles from the access matrices; call it after those
        /// lists are loaded, since the scope lists are not updated on their own.
        /// </summary>
        public void RefreshProperties()
        {
            // Load up meta properties
            var deptScope = DeptAccessMatrix.Select(d => new DepartmentScope { ID = d.DepartmentID, AccessType = d.AccessType }).ToList();
            // Add user's own department with write access
            deptScope.Add(new DepartmentScope { ID = DepartmentID, AccessType = "Write" });
            Departments = deptScope;

            Projects = ProjectAccessMatrix.Select(p => new ProjectScope { ID = p.ProjectID, AccessType = p.AccessType }).ToList();
            // Keeps one row per role name so each role yields a single RoleScope, whose ID lists
            // gather every row for that role.
            var allRoleRows = RoleAccessMatrix.GroupBy(r => r.Role).Select(g => g.First());
            Roles = allRoleRows.Select(r => new RoleScope {
                Role = r.Role,
                ProjectIDs = RoleAccessMatrix.Where(p => p.Role == r.Role && !string.IsNullOrEmpty(p.ScopedProjectID)).Select(p => p.ScopedProjectID).ToList(),
                DepartmentIDs = RoleAccessMatrix.Where(p => p.Role == r.Role && !string.IsNullOrEmpty(p.ScopedDepartmentID)).Select(p => p.ScopedDepartmentID).ToList()
            }).ToList();
        }

        public class RoleScope
        {
            public string Role { get; set; }
            public List<string> ProjectIDs { get; set; }
            public List<string> DepartmentIDs { get; set; }
        }

        public class DepartmentScope
        {
            public string ID { get; set; }
            public string AccessType { get; set; }
        }

        public class ProjectScope
        {
            public string ID { get; set; }
            public string AccessType { get; set; }
        }
    }

    /// @name Database.Data-Tables.File
    /// @description The File table for storing files
    [Table("Core_File")]
    public class File : PrimaryEntity
    {
        public File()
        {
            EClass = nameof(File);
        }

        /// @name Database.Data-Tables.File.Named-Columns.AssociationClass
        /// @description The class name of the object this file is linked to
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string SubjectClass { get; set; }

        /// @name Database.Data-Tables.File.Named-Columns.AssociationID
        /// @description The id of the object this file is linked to
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string SubjectID { get; set; }

        /// @name Database.Data-Tables.File.Named-Columns.ResultSetID
        /// @description The result set id of the object this file is linked to
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ResultSetID { get; set; }

        /// @name Database.Data-Tables.File.Named-Columns.Position
        /// @description What is the position it is located in if in a grid type container
        public string Position { get; set; }

        /// @name Database.Data-Tables.File.Named-Columns.Folder
        /// @description what folder was the file grouped in
        public string Folder { get; set; }

        /// @name Database.Data-Tables.File.Named-Columns.MediaType
        /// @description The media type for this file
        [StringLength(130)]
        [Column(TypeName = "VARCHAR(130)")]
        public string MediaType { get; set; }

        /// @name Database.Data-Tables.File.Named-Columns.Size
        /// @description The size of the stored file
        [Required]
        public long Size { get; set; }

        /// @name Database.Data-Tables.File.Named-Columns.Encoding
        /// @description The encoding of the file
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Encoding { get; set; }

        /// @name Database.Data-Tables.File.Named-Columns.Syntax
        /// @description A string that indicates the current syntax of the file
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Syntax { get; set; }

        /// @name Database.Data-Tables.File.Named-Columns.Semantics
        /// @description A short JSON string that stores any other metadata about the file
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Semantics { get; set; }

        /// @name Database.Data-Tables.File.Named-Columns.SymlinkID
        /// @description The file to reference for the file content of this record
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SymlinkID { get; set; }

        /// @name Database.Data-Tables.File.Named-Columns.Content
        /// @description This holds the actual file content
        [NotMapped]
        [JsonIgnore]
        public byte[] Content { get; set; }
    }
}
