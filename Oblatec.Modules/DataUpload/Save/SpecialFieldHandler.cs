/*
 * Routes one incoming JSON field of an entity being saved to special processing. HandleField
 * lowercases the name and handles notes, parents, children and xrefs itself. Any other field is
 * offered to every pipe of the save service; if no pipe claims it, the field is tried as a list of
 * associated records. The branches queue inserts or updates on the shared SaveEntitiesService. A
 * true result reports that the field was handled.
 */
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Logging;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Utils;
using Oblatec.Modules.DataUpload.Pipe;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatec.Modules.DataUpload.Save
{
    public class SpecialFieldHandler
    {
        /// <summary>
        /// Supplies the model, adapter, logger, pipes and the pending insert and update lists
        /// shared by all handlers.
        /// </summary>
        private readonly SaveEntitiesService _saveService;

        public SpecialFieldHandler(SaveEntitiesService saveService)
        {
            _saveService = saveService;
        }

        public bool HandleField(DynamicEntity entity, Column column, string fieldName, JToken value, DynamicEntity dbEntity)
        {
            _saveService.Logger?.LogTrace("SpecialFieldHandler, HandleField");

            // Pipes therefore receive lowercase names, such as "signature" or "auditevents".
            fieldName = fieldName.ToLowerInvariant();
            switch (fieldName)
            {
                case "notes":
                    // A table with a real notes column gets false, so notes are saved as an
                    // ordinary column.
                    if (entity.Table.HasColumn("notes"))
                        return false;

                    ProcessNotes(entity, value);
                    return true;

                case "parents":
                    if ((entity.Table as View).Name == "Plate" || (entity.Table as View).Name == "ResultSet")
                    {
                        ProcessParentElement(entity, value);
                        return true;
                    }
                    return false;

                case "children":
                    // Children are always claimed and ignored.
                    return true;

                case "xrefs":
                    ProcessXRefs(entity, value);
                    return true;
            }

            var result = false;
            // The pipe call comes before "|| result", so every pipe runs even after an earlier one
            // claimed the field.
            foreach (var pipe in _saveService.Pipes)
            {
                _saveService.Logger?.LogTrace("Pipe, HandleField: {0}", pipe.GetType().Name);
                result = pipe.HandleField(entity, column, fieldName, value, dbEntity) || result;
            }

            // The associated-record fallback is tried only when no pipe claimed the field.
            return result || ProcessAssociatedRecord(fieldName, entity, value);
        }
        
        private void ProcessNotes(DynamicEntity entity, JToken value)
        {
            var noteTable = _saveService.Model.FindTable("Note");
            // A value that is not an array is treated as empty. Entries that carry accessType are
            // skipped.
            foreach (JObject innerJson in value as JArray ?? new JArray())
            {
                var accessType = innerJson.GetValue("accessType", StringComparison.InvariantCultureIgnoreCase);
                if (accessType != null)
                    continue;

                _saveService.AddInsertEntity(
                    _saveService.GenerateInsert(
                        new DynamicEntity(noteTable)
                        {
                            {"SubjectClass", (entity.Table as View).Name},
                            {"SubjectID", entity.ID}
                        },
                        innerJson), true);
            }
        }

        private bool ProcessXRefs(DynamicEntity entity, JToken value)
        {
            foreach (JObject innerJson in value as JArray ?? new JArray())
            {
                var xrefEntity = new DynamicEntity(_saveService.Model.FindTable("XRef"));
                // A missing or empty fromClass or fromID defaults to this entity.
                if (string.IsNullOrEmpty(innerJson.ValueIC<string>("fromClass")))
                    xrefEntity["fromClass"] = (entity.Table as View).Name;
                
                if (string.IsNullOrEmpty(innerJson.ValueIC<string>("fromID")))
                    xrefEntity["fromID"] = entity.ID;

                DynamicEntity lastInsert = _saveService.GenerateInsert(xrefEntity, innerJson);
                // The XRef is queued only when Core_XRef has no row with the same Type, FromClass,
                // FromID, ToClass and ToID.
                if (((int)(dynamic)_saveService.Adapter.ExecuteScalar(
                    @"SELECT COUNT(*) FROM Core_XRef WHERE Type = @Type AND FromClass = @FromClass AND FromID = @FromID AND ToClass = @ToClass AND ToID = @ToID",
                    "@Type", lastInsert["Type"], "@FromClass", lastInsert["FromClass"],
                    "@FromID", lastInsert["FromID"], "@ToClass", lastInsert["ToClass"],
                    "@ToID", lastInsert["ToID"])) == 0)
                {
                    _saveService.AddInsertEntity(lastInsert);
                }

            }

            // Always returns true.
            return true;
        }

        /// <summary>
        /// The field name minus its last character is matched against table names, ignoring case.
        /// For example, "samples" finds a table named Sample.
        /// </summary>
        private bool ProcessAssociatedRecord(string fieldName, DynamicEntity entity, JToken value)
        {
            List<DynamicEntity> currentAR = null;

            //Look for a table with same name as fieldName (singular)
            Table arTable = _saveService.Model.Tables.FirstOrDefault(t => t.Name.Equals(fieldName.Substring(0, fieldName.Length - 1), StringComparison.InvariantCultureIgnoreCase));
            // Without a matching table or an array value, the field is left unhandled.
            if (arTable == null || !(value is JArray))
                return false;

            //Check for existing ARs
            DynamicEntity dEntity = _saveService.Adapter.FetchEntity(entity.ID, (entity.Table as View).Name, true);
            if (dEntity != null)
            {
                currentAR = dEntity.GetList(fieldName);
            }
            
            //Update AR
            foreach (JToken arJson in value as JArray)
            {               
                //If null or not a JSON Object internally, error out
                if (!(arJson is JObject))
                {
                    // A single non-object element aborts processing of the whole field with an
                    // exception.
                    throw new Exception(String.Format("Associated record list for entity ${0} contains invalid JSON: ", entity["Name"]) + value.ToString());
                }

                //Get Master ID for AR table
                var masterIdCol = arTable.Columns.Single(c => c.Database.IsMasterID);
                // A missing id converts to 0.
                var arId = Convert.ToInt64(((JObject)arJson).GetValue("id", StringComparison.InvariantCultureIgnoreCase));

                DynamicEntity existingAr = null;
                if (currentAR != null)
                {
                    existingAr = currentAR.FirstOrDefault(x => 
                        (long)x["id"] == arId);
                }

                //If AR is not set for deletion
                if (!Convert.ToBoolean(((JObject)arJson).GetValue("forDeletion", StringComparison.InvariantCultureIgnoreCase)))
                {
                    if (existingAr == null)
                    {
                        //Insert AR
                        var arInsert = _saveService.GenerateInsert(
                            new DynamicEntity(arTable)
                            {
                                {masterIdCol.Name, entity.ID}
                            },
                            (JObject)arJson);
                        _saveService.AddInsertEntity(arInsert);
                    }
                    else
                    {
                        existingAr["accessType"] = "Write";
                        //Update AR
                        var arUpdate = _saveService.GenerateUpdate(
                            new DynamicEntity(arTable){{"id", arId}},
                            existingAr,
                            (JObject)arJson);
                        // Only a non-null update result is queued.
                        if (arUpdate != null)
                        {
                            _saveService.AddUpdateEntity(arUpdate);
                        }
                    }

                }
                //Set AR for deletion
                else
                {
                    // A deletion request for an id not among the stored records is ignored.
                    // Matching records are deleted directly through the adapter rather than
                    // queued.
                    if (existingAr != null)
                    {
                        //Delete the existing AR
                        _saveService.Adapter.DeleteAssociatedRecord(arId,Convert.ToString(((JObject) arJson).GetValue("eClass", StringComparison.InvariantCultureIgnoreCase)));
                    }
                }
            }
            return true;
        }

        private void ProcessParentElement(DynamicEntity entity, JToken token)
        {
            var parents = token as JArray;
            if (parents == null)
                return;

            int sortIndex = 0;

            // Any view other than Plate, which in practice is ResultSet, uses ResultSetParent.
            Table parentTable = ((entity.Table as View).Name == "Plate")
                ? _saveService.Model.FindTable("PlateParent")
                : _saveService.Model.FindTable("ResultSetParent");
            foreach (JToken innerJson in parents)
            {
                // Each element is a parent ID. SortIndex keeps the array order, so ["A","B"] gives
                // A index 0 and B index 1.
                var parentID = innerJson.Value<string>();
                _saveService.AddInsertEntity(
                    _saveService.GenerateInsert(
                        new DynamicEntity(parentTable)
                        {
                            {"ChildID", entity.ID},
                            {"ParentID", parentID},
                            {"SortIndex", sortIndex++},
                            {"Type", "Parent"}
                        }));
            }
        }
    }
}
