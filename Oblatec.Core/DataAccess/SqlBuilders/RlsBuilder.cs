/*
 * Builds row-level security fragments for a query: a list of SELECT statements that yield access
 * rows, and a list of conditions that match an entity row `ent` against an `acl` row. The
 * constructor adds the current user's ID and department as named parameters, then calls Generate
 * once, so the getters only return lists that are already built. GenerateACLAndConditions turns
 * the view's read and write scope strings and the user's admin and data manager flags into scope
 * entries. AddCustomRules then appends to, replaces or clears those entries for particular views,
 * sometimes reusing a parent table's rules with `ent.` rewritten to `ref.` and a join exposed
 * through GetRefJoin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Oblatec.Core.Common;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;


namespace Oblatec.Core.DataAccess.SqlBuilders
{
    public class RlsBuilder
    {
        /// <summary>
        /// Every entry selects the same five columns in the same order: Scope, UserID,
        /// DepartmentID, ProjectID and an access type.
        /// </summary>
        readonly List<string> _acl = new List<string>();
        /// <summary>
        /// Conditions refer to the `acl` alias and to `ent`, or to `ref` when a rule comes from a
        /// parent table.
        /// </summary>
        readonly List<string> _conditions = new List<string>();
        private readonly QueryDefinition _query;
        private readonly Datamodel _model;
        private readonly Datamodel.View _view;
        private readonly Core.Common.Models.CurrentUser _currentUser;
        /// <summary>
        /// Stays null unless AddCustomRules builds rules from a parent or related table.
        /// </summary>
        private string _refJoin;
        /// <summary>
        /// Compared against the view's Name, not its FullName, so only views with these exact names
        /// get the extra admin write entry.
        /// </summary>
        List<string> _adminWritable = new List<string> { "Project", "User", "Department", "Template" };

        public RlsBuilder(QueryDefinition query, List<object> parameters, Datamodel model, Core.Common.Models.CurrentUser currentUser)
        {
            _query = query;
            _view = query.View;
            _model = model;
            _currentUser = currentUser;
            // The list takes a parameter descriptor followed by its value, so each name is paired
            // with the value added right after it.
            parameters.Add(new QueryDefinition.FieldParameter { Name = "@RlsUserID", DbType = DbType.AnsiStringFixedLength });
            parameters.Add(currentUser.ID);
            parameters.Add(new QueryDefinition.FieldParameter { Name = "@RlsDeptID", DbType = DbType.AnsiStringFixedLength });
            parameters.Add(currentUser.DepartmentID);
            // Runs last, once the @RlsUserID and @RlsDeptID parameters that the generated SQL
            // refers to are already in the list.
            Generate();
        }

        void Generate()
        {
            var rls = GenerateACLAndConditions(_view);
            _acl.AddRange(rls.acl);
            _conditions.AddRange(rls.conditions);
            // Custom rules run after the generic ones because several of them clear or replace
            // what was just generated.
            AddCustomRules();
        }

        public List<string> GetACL()
        {
            // Returns the builder's own list, so a caller that changes it changes the builder's
            // result.
            return _acl;
        }

        public List<string> GetConditions()
        {
            return _conditions;
        }

        public string GetRefJoin()
        {
            // Null when no custom rule needed a joined table.
            return _refJoin;
        }

        (List<string> acl, List<string> conditions) GenerateACLAndConditions(Datamodel.View view)
        {

            var table = view as Datamodel.Table;
            // The scope is a comma-separated list; for example "User, Department" becomes ["User",
            // "Department"]. Later Contains checks are case-sensitive.
            var readAccess = string.IsNullOrEmpty(view.ReadAccessScope) ? new List<string>() : view.ReadAccessScope.Split(',').Select(x => x.Trim()).ToList();
            // Only tables carry write scopes, so a plain view never gets a scope-based Write
            // entry.
            var writeAccess = (table == null || string.IsNullOrEmpty(table.WriteAccessScope)) ? new List<string>() : table.WriteAccessScope.Split(',').Select(x => x.Trim()).ToList();
            var acl = new List<string>();
            var conditions = new List<string>();
            // By default an entity is tied to projects through a separate <FullName>_Project table
            // keyed by EntityID.
            var projectJoin = "EXISTS(SELECT * FROM " + view.FullName + "_Project p WHERE p.EntityID = ent.ID AND p.ProjectID = acl.ProjectID)";
            // A view with its own projectid column, or a table whose project association is
            // "Single", is matched on its ProjectID column directly.
            if ((table == null && view.Columns.Any(c => c.NameLC == "projectid")) || (table != null && string.Equals(table.ProjectAssocation, "Single", StringComparison.OrdinalIgnoreCase)))
            {
                projectJoin = "ent.ProjectID = acl.ProjectID";
            }

            // "None" blocks access even for admins.
            if (readAccess.Contains("None"))
            {
                throw new UserMessageException(ErrorCode.NOT_AUTHORIZED, "View " + view.Name + " is inaccessible", "");
            }
            // An empty read scope limits the view to admins, except for ResultEntity and
            // Associated tables, whose access is rebuilt from a parent in AddCustomRules.
            if (!readAccess.Any() && !_currentUser.IsAdmin && (table == null || (table.TableCategory != "ResultEntity" && table.TableCategory != "Associated")))
            {
                throw new UserMessageException(ErrorCode.NOT_AUTHORIZED, "View " + view.Name + " is inaccessible: requires admin rights", "");
            }

            // The 'None' row and its unconditional match let every row through the ACL join.
            if (_query.IncludeRedacted)
            {
                acl.Add("SELECT 'None' AS Scope, NULL AS UserID, NULL AS DepartmentID, NULL AS ProjectID, 'None' AS AccessType");
                conditions.Add("acl.Scope = 'None'");
            }


            if (_currentUser.IsAdmin)
            {
                // Admins read by default and get write access only when the write scope lists
                // "Admin".
                var accessType = writeAccess.Contains("Admin") ? "Write" : "Read";

                acl.Add("SELECT 'Admin' AS Scope, NULL AS UserID, NULL AS DepartmentID, NULL AS ProjectID, '" + accessType + "' AS AccessType");
                conditions.Add("acl.Scope = 'Admin'");
            }

            AddDataManagerACLAndConditions(readAccess, writeAccess, acl, conditions, projectJoin);

            // Every table gets the User scope even when its read scope omits it. A row matches if
            // the user is in its UserID column or in any column flagged AdditionalOwner.
            if (readAccess.Contains("User") || table != null)
            {
                acl.Add("SELECT 'User' AS Scope, @RlsUserID AS UserID, NULL AS DepartmentID, NULL AS ProjectID, 'Write' AS AccessType");
                foreach (var additionalOwner in view.Columns.Where(c => c.AdditionalOwner))
                {
                    conditions.Add("acl.Scope = 'User' AND ent." + additionalOwner.Name + " = @RlsUserID");
                }
                conditions.Add("acl.Scope = 'User' AND ent.UserID = acl.UserID");
            }

            // A model-wide DataAccess of "R" or "W" grants the All scope everywhere. "W" makes it
            // writable only for tables.
            if (readAccess.Contains("All") || _model.DataAccess == "R" || _model.DataAccess == "W")
            {
                var accessType = (table != null && (writeAccess.Contains("All") || _model.DataAccess == "W")) ? "Write" : "Read";
                acl.Add("SELECT 'All' AS Scope, NULL AS UserID, NULL AS DepartmentID, NULL AS ProjectID, '" + accessType + "' AS AccessType");
                conditions.Add("acl.Scope = 'All'");
            }

            // The Department scope is also added when the scope is "All" and the view has a
            // departmentid column; for example, ["All"] with that column produces both an All
            // entry and a Department entry.
            if (readAccess.Contains("Department") || (readAccess.Contains("All") && view.Columns.Any(c => c.NameLC == "departmentid")))
            {
                var accessType = writeAccess.Contains("Department") ? "Write" : "Read";
                acl.Add("SELECT 'Department' AS Scope, NULL AS UserID, @RlsDeptID AS DepartmentID, NULL AS ProjectID, '" + accessType + "' AS AccessType");
                // The second row adds the departments granted in the department matrix. Their
                // matrix access type is used only when the write scope includes Department.
                acl.Add("SELECT 'Department' AS Scope, NULL AS UserID, dac.DepartmentID, NULL AS ProjectID, " +
                  (accessType == "Read" ? "'Read' AS AccessType" : "dac.AccessType") +
                  " FROM RLS_DeptAccessMatrix dac WHERE dac.UserID = @RlsUserID");
                conditions.Add("acl.Scope = 'Department' AND ent.DepartmentID = acl.DepartmentID");
            }

            // Tables with any project association get the Project scope even without "Project" in
            // their read scope.
            if (readAccess.Contains("Project") || (table != null && !string.IsNullOrEmpty(table.ProjectAssocation)))
            {
                var accessType = writeAccess.Contains("Project") ? "pac.AccessType" : "'Read' AS AccessType";
                // Projects whose userID is the current user produce an access type of 'Admin'.
                acl.Add("SELECT 'Project' AS Scope, NULL AS UserID, NULL AS DepartmentID, p.ID AS ProjectID, 'Admin' AS AccessType FROM MD_Project p WHERE p.userID = @RlsUserID");
                // Matrix rows match either the user or the user's department.
                acl.Add("SELECT 'Project' AS Scope, NULL AS UserID, NULL AS DepartmentID, pac.ProjectID, " + accessType + " FROM RLS_ProjectAccessMatrix pac WHERE pac.UserID = @RlsUserID OR pac.DepartmentID = @RlsDeptID");
                conditions.Add("acl.Scope = 'Project' AND " + projectJoin);
            }
            return (acl, conditions);

        }

        void AddDataManagerACLAndConditions(List<string> readAccess, List<string> writeAccess, List<string> acl, List<string> conditions, string projectJoin)
        {
            if (_currentUser.IsDataManager)
            {
                acl.Add("SELECT 'DataManager' AS Scope, NULL AS UserID, NULL AS DepartmentID, NULL AS ProjectID, 'Write' AS AccessType");
                // Role-matrix rows carry the department or project that the data manager role is
                // limited to. The conditions below decide which limits are checked.
                acl.Add("SELECT 'DataManager' AS Scope, NULL AS UserID, dac.ScopedDepartmentID, dac.ScopedProjectID, 'Write' AS AccessType FROM RLS_RoleAccessMatrix dac WHERE dac.Role = '" + UserRole.DATA_MANAGER + "' AND dac.UserID = @RlsUserID");

                // This condition has no other filter, so it matches both data manager rows, scoped
                // or not.
                if (readAccess.Contains("All") || readAccess.Contains("DataManager") || writeAccess.Contains("DataManager"))
                {
                    conditions.Add("acl.Scope = 'DataManager'");
                }

                if (readAccess.Contains("Department") || writeAccess.Contains("Department"))
                {
                    conditions.Add("acl.Scope = 'DataManager' AND acl.DepartmentID = ent.DepartmentID");
                }

                if (readAccess.Contains("Project") || writeAccess.Contains("Project"))
                {
                    conditions.Add("acl.Scope = 'DataManager' AND " + projectJoin);
                }
            }


        }

        void AddCustomRules()
        {
            var table = _view as Datamodel.Table;

            // Associated tables drop everything generated so far and take their access from the
            // parent table.
            if (table != null && table.TableCategory == "Associated")
            {
                _acl.Clear();
                _conditions.Clear();
                // The parent is the first column flagged as master ID that has a foreign key
                // target.
                var parent = table.Columns.FirstOrDefault(c => c.Database.IsMasterID && !string.IsNullOrEmpty(c.Database.ForeignKeyTo));
                if (parent != null)
                {
                    var parentTable = _model.FindTable(parent.Database.ForeignKeyTo);
                    var rls = GenerateACLAndConditions(parentTable);
                    _acl.AddRange(rls.acl);
                    // Replace rewrites every "ent." in the text, including inside EXISTS
                    // subqueries, so parent conditions test the joined `ref` row. ACL entries are
                    // left unchanged.
                    _conditions.AddRange(rls.conditions.Select(j => j.Replace("ent.", "ref.")).ToList());
                    _refJoin = "LEFT JOIN " + parentTable.FullName + " ref ON ref.ID = ent." + parent.Name;
                }
                else
                {
                    // An associated table without a parent is readable by everyone.
                    _acl.Add("SELECT 'All' AS Scope, NULL AS UserID, NULL AS DepartmentID, NULL AS ProjectID, 'Read' AS AccessType");
                    _conditions.Add("acl.Scope = 'All'");
                }
            }


            // These entries are appended to the generic ones. The entity's AccessScope column
            // decides which kind of acl row can grant access.
            if (_view.FullName == "Core_Template")
            {
                _acl.Add("SELECT 'User' AS Scope, @RlsUserID AS UserID, NULL AS DepartmentID, NULL AS ProjectID, 'Write' AS AccessType");
                _conditions.Add("acl.Scope = 'User' AND ent.UserID = acl.UserID");
                _acl.Add("SELECT 'All' AS Scope, NULL AS UserID, NULL AS DepartmentID, NULL AS ProjectID, 'Read' AS AccessType");
                _conditions.Add("ent.AccessScope = 'All' AND (acl.Scope = 'All' OR acl.Scope = '" + UserRole.DATA_MANAGER + "')");
                _acl.Add("SELECT 'Department' AS Scope, NULL AS UserID, @RlsDeptID AS DepartmentID, NULL AS ProjectID, 'Read' AS AccessType");
                _acl.Add("SELECT 'Department' AS Scope, NULL AS UserID, dac.DepartmentID, NULL AS ProjectID, 'Read' AS AccessType FROM RLS_DeptAccessMatrix dac WHERE dac.UserID = @RlsUserID");
                _conditions.Add("ent.AccessScope = 'Department' AND (acl.Scope = 'Department' OR acl.Scope = 'DataManager') AND (ent.DepartmentID = acl.DepartmentID OR EXISTS(SELECT * FROM Core_Template_Department td WHERE td.TemplateID = ent.ID AND td.DepartmentID = acl.DepartmentID))");
                _acl.Add("SELECT 'Project' AS Scope, NULL AS UserID, NULL AS DepartmentID, pac.ProjectID AS ProjectID, 'Read' AS AccessType FROM RLS_ProjectAccessMatrix pac WHERE pac.UserID = @RlsUserID");
                _conditions.Add("ent.AccessScope = 'Project' AND (acl.Scope = 'Project' OR acl.Scope = 'DataManager') AND EXISTS(SELECT * FROM Core_Template_Project p WHERE p.EntityID = ent.ID AND p.ProjectID = acl.ProjectID)");
            }
            else if (_view.FullName == "MD_Project")
            {
                // Admin matrix entries yield a Write row and also a Read row from the second
                // query, since that query has no access type filter.
                _acl.Add("SELECT 'Project' AS Scope, NULL AS UserID, NULL AS DepartmentID, pac.ProjectID AS ProjectID, 'Write' FROM RLS_ProjectAccessMatrix pac WHERE (pac.UserID = @RlsUserID OR pac.DepartmentID = @RlsDeptID) AND pac.AccessType = 'Admin'");
                _acl.Add("SELECT 'Project' AS Scope, NULL AS UserID, NULL AS DepartmentID, pac.ProjectID AS ProjectID, 'Read' FROM RLS_ProjectAccessMatrix pac WHERE pac.UserID = @RlsUserID OR pac.DepartmentID = @RlsDeptID");
                _conditions.Add("acl.Scope = 'Project' AND ent.ID = acl.ProjectID");
            }
            else if (_view.FullName == "MD_Department" && !_currentUser.IsAdmin)
            {
                // Only the conditions are replaced; the ACL rows generated earlier remain.
                _conditions.Clear();
                _conditions.Add("acl.Scope = 'All'");
                _conditions.Add("acl.Scope = 'DataManager' AND ent.ID = acl.DepartmentID");
            }
            else if (_view.FullName == "WFM_Step")
            {
                // Steps inherit Experiment's rules through a join on ExperimentID, added on top of
                // their own.
                var parent = GenerateACLAndConditions(_model.FindTable("Experiment"));
                _acl.AddRange(parent.acl);
                _conditions.AddRange(parent.conditions.Select(j => j.Replace("ent.", "ref.")).ToList());
                _refJoin = "LEFT JOIN WFM_Experiment ref ON ref.ID = ent.ExperimentID";
            }
            else if (_view.FullName == "Core_File")
            {
                //files have no rls
                _acl.Clear();
                _conditions.Clear();
            }
            else if (table != null && table.TableCategory == "ResultEntity")
            {
                // Result entities keep their own ACL rows plus ResultSet's, but match only through
                // ResultSet's conditions. This branch is skipped when an earlier FullName check
                // matched.
                var parent = GenerateACLAndConditions(_model.FindTable("ResultSet"));
                _acl.AddRange(parent.acl);
                _conditions.Clear();
                _conditions.AddRange(parent.conditions.Select(j => j.Replace("ent.", "ref.")));
                _refJoin = "JOIN Assay_ResultSet ref ON ref.ID = ent.ResultSetID";

            }
            else if (_view.FullName == "WFM_Request")
            {
                // `ref` here is the recipient user joined below, so this matches requests whose
                // recipient is in the current user's department.
                _conditions.Add("acl.Scope = 'Department' AND ref.DepartmentID = @RlsDeptID");
                //because the request shouldn't be visible if the requestor had also departmental access to the item
                _refJoin = "LEFT JOIN MD_User ref ON ref.ID = ent.RecipientID";
            }

            // Applies after any clearing above, so admins keep write access to these views.
            if (_currentUser.IsAdmin && _adminWritable.Contains(_view.Name))
            {
                _acl.Add("SELECT 'Admin' AS Scope, NULL AS UserID, NULL AS DepartmentID, NULL AS ProjectID, 'Write' AS AccessType");
                _conditions.Add("acl.Scope = 'Admin'");
            }

            // Core_File was cleared earlier, so this Event entry becomes its only rule.
            if (_view.FullName == "Core_Event" || _view.FullName == "Core_Note" || _view.FullName == "Core_File")
            {
                _acl.Add("SELECT 'Event' AS Scope, NULL AS UserID, NULL AS DepartmentID, NULL AS ProjectID, 'Read' AS AccessType");
                _conditions.Add("acl.Scope = 'Event'");
            }
        }





    }
}
