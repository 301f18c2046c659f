/*
 * Hooks into the data upload pipeline after entities are committed, picking out newly inserted
 * Task entities that belong to a SciQu-type project and are assigned to someone other than the
 * current user. Each project's type is fetched once per project ID and cached in a static
 * dictionary shared by all instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Modules.DataUpload;
using Oblatec.Modules.DataUpload.Pipe;

namespace Oblatec.SciQu
{
    public class SciQuPipe : EntityPipe
    {
        private const string SCI_QU_PROJECT_TYPE = "SciQu";
        /// <summary>
        /// Keys ignore case, so "p1" and "P1" share one cached type.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _projectTypes = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public SciQuPipe(SaveEntitiesService saveService) : base(saveService)
        {
        }

        public override void AllPostCommit(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate)
        {
            // Because && short-circuits, the field checks run before IsSciQuProject, which may
            // fetch the project from the database.
            var tasks = entitiesToInsert.Where(e => e.Table.Name == "Task" && e.HasField("assignedTo") && e.HasField("projectID")
                                               && IsSciQuProject(e.Value<string>("projectID")) && !e.Value<string>("assignedTo").Equals(_saveService.CurrentUser.ID, StringComparison.OrdinalIgnoreCase));
        }

        public override void PostGenerate(DynamicEntity entity, DynamicEntity dbEntity = null)
        {
        }

        private bool IsSciQuProject(string projectID)
        {
            if (!_projectTypes.ContainsKey(projectID))
            {
                DynamicEntity project = _saveService.Adapter.FetchEntity(projectID, "Project", false);
                _projectTypes[projectID] = project.Value<string>("Type");
            }
            return _projectTypes[projectID].Equals(SCI_QU_PROJECT_TYPE, StringComparison.OrdinalIgnoreCase);
        }

        private string GetLink(string projectID, string id, string description)
        {
            // Joins RootUrl, "/#/val/projects:", the project ID, ";/task/" and the task ID into
            // the anchor's href, with the description as its text.
            return "<a href='" + _saveService.OblatecSettings.RootUrl + "/#/val/projects:" + projectID + ";/task/" + id + "'>" + description + "</a>";
        }

    }
}
