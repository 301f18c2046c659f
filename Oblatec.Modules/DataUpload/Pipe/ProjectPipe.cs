/*
 * Enforces project-based write permissions on inserts and updates, and keeps the rows linking an
 * entity to several projects in line with its project list. Views with ProjectAssocation "Single"
 * are checked on projectID, and views with "Multi" are checked on projectIDs. For "Multi" views,
 * HandleField deletes the link rows of dropped projects and queues inserts for new ones. Every
 * check ends in CanWrite, which caches one answer per project ID for the life of the pipe
 * instance, so each project ID is looked up at most once per instance.
 */
using Newtonsoft.Json.Linq;
using Oblatec.Core;
using Oblatec.Core.Common;
using Oblatec.Core.DataAccess.Queries;
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatec.Core.Utils;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using static Oblatec.Core.Permissions;

namespace Oblatec.Modules.DataUpload.Pipe
{
    public class ProjectPipe : EntityPipe
    {
        // Used as an enhancement to cache results for token access, key = projectID, value = true/false if a user has the write permission.
        private readonly Dictionary<string, bool> _projectsCanWrite;

        public ProjectPipe(SaveEntitiesService saveService)
            : base(saveService)
        {
            _projectsCanWrite = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        }

        public override bool HandleField(DynamicEntity entity, Column column, string fieldName, JToken value, DynamicEntity dbEntity)
        {
            // Returns false, leaving the field unhandled, unless it is projectIDs (in any case) on
            // a view with Multi project association.
            if (!fieldName.Equals("projectids", StringComparison.OrdinalIgnoreCase)) return false;
            if (!((View)entity.Table).ProjectAssocation.Equals("Multi", StringComparison.OrdinalIgnoreCase)) return false;

            var projectIDs = value.Values<string>();

            // The link table is found by appending "_Project" to the view name, e.g. view "Sample"
            // gives "Sample_Project".
            var multiProjectTable = _saveService.Model.FindTable(((View)entity.Table).Name + "_Project");

            // If this is an UPDATE then first find removed projects and delete them.
            if (dbEntity != null)
            {
                // Diffs the stored list against the incoming one with case-sensitive Contains: old
                // [A,B] and new [B,C] give removed [A] and, below, only C to insert, while B is
                // left alone.
                var oldProjectIDs = dbEntity.Value<List<string>>("projectIDs");
                var removedProjectIDs = oldProjectIDs.Where(opid => !projectIDs.Contains(opid)).ToList();

                // We should add only new project ids.
                projectIDs = projectIDs.Where(pid => !oldProjectIDs.Contains(pid));

                foreach (var rpid in removedProjectIDs)
                {
                    var recID = (long)_saveService.Adapter.ExecuteScalar(
                        @"
                            SELECT id
                            FROM " + multiProjectTable.FullName + @"
                            WHERE EntityID = @EntityID AND ProjectID = @ProjectID",
                        "@ProjectID", rpid, "@EntityID", entity.ID);

                    _saveService.Adapter.DeleteAssociatedRecord(recID, multiProjectTable.Name);
                }
            }

            // On update, projectIDs now holds only the added projects; the entity still gets the
            // full incoming list, re-read from value after the loop.
            foreach (var projectID in projectIDs)
            {
                // Queues one link row per project, holding the entity ID and project ID, with
                // addToReturn false.
                _saveService.AddInsertEntity(
                    _saveService.GenerateInsert(new DynamicEntity(multiProjectTable) { { "entityID", entity.ID }, { "projectID", projectID } }, null, true),
                    addToReturn: false);
            }

            // Update the original JObject, to include the projectIDs we just parsed.
            entity["projectIDs"] = value.Values<string>();

            return true;
        }

        /// <summary>
        /// Creating an MD_Project row needs admin, data manager or the Projects.Create permission.
        /// Both association checks then run, and each returns at once unless the view's
        /// ProjectAssocation matches, so at most one applies.
        /// </summary>
        public override void CheckInsertPermissions(Table table, JObject json)
        {
            // Project CREATE permissions are handle in here.
            if (((View)table).FullName == "MD_Project"
                && !_saveService.CurrentUser.IsAdmin && !_saveService.CurrentUser.IsDataManager && !_saveService.CurrentUser.Permissions.Contains(Projects.Create.ID))
            {
                throw new UserMessageException(ErrorCode.NoEditPermission, "You must be administrator or data manager to create projects.");
            }
            CheckSingleAccess(table, json);
            CheckMultiAccess(table, json);
        }

        public override void CheckUpdatePermissions(Table table, DynamicEntity dbEntity, JObject json)
        {
            CheckSingleAccess(table, json, dbEntity);
            CheckMultiAccess(table, json, dbEntity);
        }

        /// <summary>
        /// On edit, the user needs write access on each project added or removed, not on unchanged
        /// ones: old [A,B] and new [B,C] checks only A and C. On insert, at least one project is
        /// required and every one must be writable.
        /// </summary>
        private void CheckMultiAccess(Table table, JObject json, DynamicEntity dbEntity = null)
        {
            if (!((View)table).ProjectAssocation.Equals("Multi", StringComparison.OrdinalIgnoreCase))
                return;

            // An edit without projectIDs keeps the entity's projects.
            IEnumerable<string> newProjectIDs = json.ValuesIC<string>("projectIDs") ?? dbEntity?.Value<List<string>>("projectIDs") ?? new List<string>();
            if (dbEntity != null) // If this is an EDIT.
            {
                var oldProjectIDs = dbEntity.Value<List<string>>("projectIDs");
                var removedProjectIDs = oldProjectIDs.Where(opid => !newProjectIDs.Contains(opid)).ToList();
                var addedProjectIDs = newProjectIDs.Where(opid => !oldProjectIDs.Contains(opid)).ToList();

                if (!removedProjectIDs.Concat(addedProjectIDs).All(CanWrite))
                {
                    throw new UserMessageException(ErrorCode.NoEditPermission);
                }
            }
            else
            {
                if (!newProjectIDs.Any() || !newProjectIDs.All(CanWrite))
                {
                    throw new UserMessageException(ErrorCode.NoEditPermission);
                }
            }
        }

        /// <summary>
        /// Acts only when projectID differs from the stored value, and then both the old and the
        /// new project must be writable. CanWrite treats null or empty as writable, so a fresh
        /// insert into P checks just P, and clearing the project checks just the old one.
        /// </summary>
        private void CheckSingleAccess(Core.DataAccess.Model.Datamodel.Table table, JObject json, DynamicEntity dbEntity = null)
        {
            if (!((View)table).ProjectAssocation.Equals("Single", StringComparison.OrdinalIgnoreCase))
                return;

            var newProjectID = json.ValueIC<string>("projectID");
            string oldProjectID = null;
            if (dbEntity != null) // If this is an EDIT.
            {
                oldProjectID = dbEntity.Value<string>("projectID");
            }

            // Only if the Project ID has been actually changed, check permissions on the old project and on the new, else the INSERT/UPDATE is fine.
            if (string.IsNullOrEmpty(newProjectID) && string.IsNullOrEmpty(oldProjectID)
                || oldProjectID == newProjectID)
                return;

            if (!CanWrite(oldProjectID) || !CanWrite(newProjectID))
            {
                throw new UserMessageException(ErrorCode.NoEditPermission);
            }
        }

        /// <summary>
        /// A null or empty ID counts as writable. Otherwise it uses the cached answer if there is
        /// one. If not, write is granted by a Security.DataAccess setting of "W" or an admin user,
        /// then by the adapter's CanWrite, and last by any Write row in RLS_ProjectAccessMatrix for
        /// the user or the user's department.
        /// </summary>
        private bool CanWrite(string projectID)
        {
            if (string.IsNullOrEmpty(projectID))
                return true;

            bool value;
            if (_projectsCanWrite.TryGetValue(projectID, out value))
            {
                return value;
            }

            if (_saveService.OblatecSettings.Security.DataAccess == "W" || _saveService.CurrentUser.IsAdmin)
            {
                _projectsCanWrite.Add(projectID, true); // Set it the first time and skip control in the future.
                return true;
            }

            value = _saveService.Adapter.CanWrite(projectID, "Project");
            if (!value)
            {
                // Casting through dynamic converts the scalar by its runtime type, so a boxed long
                // or a boxed int count both become int.
                var count = (int)(dynamic)_saveService.Adapter.ExecuteScalar(
                    @"
                            SELECT COUNT(*)
                            FROM RLS_ProjectAccessMatrix pac
                            WHERE pac.AccessType = @AccessType
                                    AND pac.ProjectID = @ProjectID
                                    AND (pac.UserID = @RlsUserID OR pac.DepartmentID = @RlsDeptID)", "@AccessType", "Write", "@ProjectID", projectID, "@RlsUserID", _saveService.CurrentUser.ID, "@RlsDeptID", _saveService.CurrentUser.DepartmentID);

                value = count > 0;
            }

            _projectsCanWrite.Add(projectID, value);

            return value;
        }
    }
}
