/*
 * Turns an entity's "auditevents" array into AuditEvent inserts tied to that entity, then records
 * which version of the subject each event refers to. HandleField queues one insert per new event,
 * storing the subject's view name and ID. PostTranslateAlias runs later over the pending insert
 * and update lists. For each queued AuditEvent it finds the subject in those lists and writes
 * SubjectVersion.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Newtonsoft.Json.Linq;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Modules.DataUpload.Save;

namespace Oblatec.Modules.DataUpload.Pipe
{
    public class AuditEventPipe : EntityPipe
    {
        public AuditEventPipe(SaveEntitiesService saveService) : base(saveService)
        {
        }
        
        public override bool HandleField(DynamicEntity entity, Column column, string fieldName, JToken value, DynamicEntity dbEntity)
        {
            if (fieldName != "auditevents")
                return false;

            var auditEventTable = _saveService.Model.FindTable("AuditEvent");
            // The value is expected to be an array of JSON objects.
            foreach (JObject innerJson in value as JArray)
            {
                var accessType = innerJson.GetValue("accessType", StringComparison.InvariantCultureIgnoreCase);
                var audited = innerJson.GetValue("createdUtc", StringComparison.InvariantCultureIgnoreCase);
                // Cannot update or insert an existing AuditEvent, so skip
                if (accessType != null || audited != null)
                    continue;

                _saveService.AddInsertEntity(
                    _saveService.GenerateInsert(
                        new DynamicEntity(auditEventTable)
                        {
                            {"SubjectClass", (entity.Table as View).Name},
                            {"SubjectID", entity.ID}
                        },
                        innerJson), true);
            }

            // The field counts as handled even when every event was skipped.
            return true;
        }

        public override void PostTranslateAlias(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate)
        {
            //Update SubjectVersion of all Inserted AuditEvents
            foreach (var ae in entitiesToInsert.Where(e => (e.Table as View).Name == "AuditEvent"))
            {
                // SubjectClass holds the view name written in HandleField. Events whose subject
                // table is not updateable get no SubjectVersion.
                var subjectTable = _saveService.Model.FindTable(ae.Value<string>("SubjectClass"));
                if(!subjectTable.IsUpdateable)
                    continue;

                var subjectID = ae.Value<string>("SubjectID");
                // The pending inserts are searched before the pending updates. Only a match on
                // both ID and table is used.
                var subjectEntity =
                    entitiesToInsert.FirstOrDefault(e => e.ID == subjectID && e.Table == subjectTable) ??
                    entitiesToUpdate.FirstOrDefault(e => e.ID == subjectID && e.Table == subjectTable);

                if (subjectEntity == null)
                    continue;

                // An updated subject stored at version 4 gives SubjectVersion 5. An inserted
                // subject keeps its own version number.
                var subjectVersion = subjectEntity.Value<int>("version") + (subjectEntity.State == DynamicEntity.EntityState.Update ? 1 : 0);
                ae["SubjectVersion"] = subjectVersion;
            }
        }
    }
}
