/*
 * Adds workflow handling to the save pipeline. HandleField consumes a Step's "input" array and
 * turns each element into a queued StepInput insert with a computed sort index and position.
 * PostGenerate auto-names inserted experiments and, for Request entities, stamps the sender, the
 * recipient and the status dates. Auto-naming queries existing names once per pipe instance and
 * keeps a counter in fields, so several experiments saved together receive consecutive unused
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Oblatec.Core;
using Oblatec.Core.Common;
using Oblatec.Core.DataAccess;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Utils;

namespace Oblatec.Modules.DataUpload.Pipe
{
    public class WFMPipe : EntityPipe
    {
        /// <summary>
        /// Null until the first auto-name, then loaded once and never refreshed. Names already
        /// given by this instance are avoided through the counter, not through this list.
        /// </summary>
        private List<DynamicEntity> existingExperiments;
        private int nextExperimentSeqNo = 0;

        public WFMPipe(SaveEntitiesService saveService)
            : base(saveService)
        {
        }

        public override bool HandleField(DynamicEntity entity, Column column, string fieldName, JToken value, DynamicEntity dbEntity)
        {
            // The field name compare is case-sensitive here; returning true marks the field as
            // handled.
            if (fieldName=="input" && entity.Table.Name == "Step")
            {
                ProcessStepInput(entity, value);
                return true;
            }
            return false;
        }

        public override void PostGenerate(DynamicEntity entity, DynamicEntity dbEntity = null)
        {
            // WFM experiments are auto-named if INSERTED with no name or with name=!auto.
            if (entity.State == DynamicEntity.EntityState.Insert && entity.Table.Name == "Experiment" &&
                (!(entity.HasField("name") && !string.IsNullOrEmpty(entity.Value<string>("name"))) || entity.Value<string>("name").Equals("!auto", StringComparison.OrdinalIgnoreCase)))
            {
                // Triggered when the name is missing or empty, or equals "!auto" in any case.
                SetAutoExperimentName(entity);
            }

            if (entity.Table.Name == "Request")
            {
                if (entity.State == DynamicEntity.EntityState.Insert)
                {
                    // On insert, the sender defaults to the current user only when the client sent
                    // none, while dateSent is always set to Now.Date.
                    if (!entity.HasField("sentByID"))
                    {
                        entity["sentByID"] = _saveService.CurrentUser.ID;
                    }
                    entity["dateSent"] = Now.Date;
                }
                else if (entity.State == DynamicEntity.EntityState.Update)
                {
                    if (entity.HasField("status"))
                    {
                        // entity is the client-data, and we never change the state from here.

                        var oldStatus = dbEntity.Value<string>("status");
                        // Each status sets its date only when moving into it from a different
                        // stored status, so resending the same status keeps the original dates.
                        // Received also records the current user as recipient and clears the later
                        // dates, InProgress clears dateCompleted, and any other value changes
                        // nothing.
                        switch (entity.Value<string>("status"))
                        {
                            case "Received":
                                if (oldStatus != "Received")
                                {
                                    entity["recipientID"] = _saveService.CurrentUser.ID;
                                    entity["dateReceived"] = Now.Date;
                                    entity["dateInProgress"] = null;
                                    entity["dateCompleted"] = null;
                                }
                                break;
                            case "InProgress":
                                if (oldStatus != "InProgress")
                                {
                                    entity["dateInProgress"] = Now.Date;
                                    entity["dateCompleted"] = null;
                                }
                                break;
                            case "Completed":
                                if (oldStatus != "Completed")
                                {
                                    entity["dateCompleted"] = Now.Date;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Names follow EXP-&lt;user ID&gt;-&lt;two-digit year&gt;-&lt;three-digit sequence&gt;,
        /// e.g. user 42 in a year ending in 07 gets EXP-42-07-001 upward; past 999 the number
        /// simply grows longer.
        /// </summary>
        private void SetAutoExperimentName(DynamicEntity entity)
        {
            var today = DateTime.Today;
            var prefix = "EXP-" + _saveService.CurrentUser.ID + "-" + (today.Year % 100).ToString("00") + "-";

            // Executing one query to avoid the need of another insert or an extra query for each auto generated experiment.
            if (existingExperiments == null)
            {
                existingExperiments = _saveService.Adapter.ExecuteQueryDefinition(new QueryDefinition()
                {
                    View = (View)_saveService.Model.FindTable("Experiment"),
                    FilterExpression = new QueryDefinition.Filter(new QueryDefinition.Field("name"), "startswith", prefix),
                    Columns = new List<QueryDefinition.Field>()
                    {
                        new QueryDefinition.Field("name")
                    }
                }, false).Rows;

                // There are already N such experiments with the starting prefix. The next will be the N+1.
                nextExperimentSeqNo = existingExperiments.Count() + 1;
            }

            // MAKE SURE EVERY NEXT EXPERIMENT NO IS NOT IN USE, as existing numbers may have gaps.
            while (existingExperiments.Any(e => e.Value<string>("Name") == prefix + nextExperimentSeqNo.ToString("000"))) nextExperimentSeqNo++;
            // Starts at count+1 and then skips taken names: existing 001 and 003 give count 2 and
            // a start at 3, which is taken, so 004 is used and the free 002 is not reused.
            entity["Name"] = prefix + nextExperimentSeqNo.ToString("000");
            // Advanced past the assigned number so the next experiment in this save does not get
            // it again.
            nextExperimentSeqNo++;
        }

        /// <summary>
        /// Non-array input is ignored. Each element must be a JSON object, or the foreach cast
        /// throws, and must carry eClass and id, or a UserMessageException is thrown; type is
        /// optional and may stay null.
        /// </summary>
        private void ProcessStepInput(DynamicEntity entity, JToken value)
        {
            var input = value as JArray;
            if (input == null) return;

            // To calculate individual (per entity type) sortIndex.
            var sortIndexDict = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
            var autoPositionIndex = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);

            var stepInputTable = _saveService.Model.FindTable("StepInput");
            foreach (JObject inputElement in input)
            {
                var eClass = inputElement.GetValue("eClass", StringComparison.InvariantCultureIgnoreCase);
                if (eClass == null) throw new UserMessageException(ErrorCode.MissingParameters, "eClass must be given in input-array of Step: " + entity + " and input: " + input);
                var entityClass = eClass.Value<string>();

                string entityType = null;
                var type = inputElement.GetValue("type", StringComparison.InvariantCultureIgnoreCase);
                if (type != null) entityType = type.Value<string>();

                var id = inputElement.GetValue("id", StringComparison.InvariantCultureIgnoreCase);
                if (id == null) throw new UserMessageException(ErrorCode.MissingParameters, "ID must be given in input-array of Step: " + entity.ID + " and input: " + input);

                // Increment sortIndex, manual or automatic, doesn't matter.
                var sortIndex = 1;
                // The counter is per class and case-insensitive: elements Sample, Sample, Reagent,
                // Sample get 1, 2, 1, 3.
                if (sortIndexDict.ContainsKey(entityClass))
                {
                    sortIndex = sortIndexDict[entityClass];
                    sortIndex++;
                }
                sortIndexDict[entityClass] = sortIndex; // Save for next time.

                // If given, override the sortIndex.
                var sortIndexFromClient = inputElement.GetValue("sortIndex", StringComparison.InvariantCultureIgnoreCase);
                // A client sortIndex replaces only this row's value, and the class counter still
                // advances, so Sample, Sample(sortIndex 10), Sample give 1, 10, 3.
                if (sortIndexFromClient != null)
                {
                    sortIndex = sortIndexFromClient.Value<int>();
                }

                int? position = null;
                var positionJson = inputElement.GetValue("position", StringComparison.InvariantCultureIgnoreCase);
                if (positionJson != null)
                {
                    position = positionJson.Value<int?>();
                }

                // position is a mandatory column in DB, so cannot be null.
                if (!position.HasValue)
                {
                    // Keyed by the step ID, which is the same for every element in one call, so it
                    // acts as one counter from 0 shared by all elements without a position.
                    // Explicit positions do not advance it, and with no positions at all the
                    // elements get 0, 1, 2.
                    if (!autoPositionIndex.ContainsKey(entity.ID))
                    {
                        autoPositionIndex[entity.ID] = 0;
                    }
                    position = autoPositionIndex[entity.ID];
                    autoPositionIndex[entity.ID]++;
                }

                // Queues one StepInput row per element, with addToReturn false.
                _saveService.AddInsertEntity(
                    _saveService.GenerateInsert(new DynamicEntity(stepInputTable) { { "StepID", entity.ID }, { "EntityID", id.Value<string>() }, { "EntityClass", entityClass }, { "SortIndex", sortIndex }, { "Position", position }, { "Type", entityType } }, null, false),
                    addToReturn: false);
            }
        }
    }
}
