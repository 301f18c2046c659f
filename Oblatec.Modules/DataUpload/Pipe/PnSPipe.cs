/*
 * Handles plate and sample imports in two steps of the entity pipe. After ID aliases are resolved,
 * a new well-format sample that names a plate gets an alias built from the plate's resolved ID and
 * the sample's well position. After aliases are translated, child samples that name a parent
 * sample inherit fields, tags and attributes from it. The parent is taken from the same batch or,
 * if it is not there, read from the Sample table.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core;
using Oblatec.Core.Common;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Modules.DataUpload.Save;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatec.Modules.DataUpload.Pipe
{
	public class PnSPipe : EntityPipe
	{
		public PnSPipe(SaveEntitiesService saveService) : base(saveService)
		{
		}

		public override void PostReplaceIDAliases(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate, Dictionary<string, string> aliases)
		{
			foreach (DynamicEntity entity in entitiesToInsert) {
				// Only samples still carrying an alias, marked by a leading '#', are renamed;
				// samples with real IDs keep them.
				if (entity.Table.FullName != "PnS_Sample" || entity.ID[0] != '#') {
					continue;
				}
				string format = entity.Value<string>("format");
				if (string.IsNullOrEmpty(format) || !format.Equals("Well", StringComparison.InvariantCultureIgnoreCase)) {
					continue;
				}
				string plateID = entity.Value<string>("plateID");
				if (string.IsNullOrEmpty(plateID)) {
					continue;
				}
				// The plate's alias must already be in the map, or the indexer throws
				// KeyNotFoundException. For example, a plate resolved to P42 gives the sample
				// "S42" followed by the well text for its row and column.
				plateID = aliases[plateID];
				aliases[entity.ID] = "S" + plateID.Substring(1) + Well.Format(entity.Value<int>("posRow"), entity.Value<int>("posCol"));
			}
		}

		public override void PostTranslateAlias(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate)
		{
			TransferParentSampleInfo(entitiesToInsert, _saveService.Adapter);
		}

		private void PopulatePlateSampleInfo(DynamicEntity entity, List<DynamicEntity> entitiesToInsert)
		{
			if (entity.Table.FullName != "PnS_Plate")
				return;

			// Samples are ordered by row, then by column, so the SampleInfo list reads across each
			// row of the plate before moving down.
			var samples = entitiesToInsert.Where(e => e.Table.FullName == "PnS_Sample" && e.Value<string>("PlateID") == entity.ID).OrderBy(s => s.Value<int>("PosRow")).ThenBy(s => s.Value<int>("PosCol"));
			var samplesDef = new List<object>();
			foreach (DynamicEntity sample in samples) {
				samplesDef.Add(new {
					ID = sample.ID,
					Name = sample.Value<string>("Name"),
					Type = sample.Value<string>("Type"),
					Content = sample.Value<string>("Content"),
					ControlType = sample.Value<string>("ControlType"),
					Description = sample.Value<string>("Description")
				});
			}
			entity["SampleInfo"] = JsonConvert.SerializeObject(new {
				Samples = samplesDef
			});
		}

		private void TransferParentSampleInfo(List<DynamicEntity> entitiesToInsert, IDatabaseAdapter adapter)
		{
			//Handle query defs
			var samplesWithParent = entitiesToInsert.Where(e => e.Table.FullName == "PnS_Sample" && e.HasField("ParentID") && !String.IsNullOrEmpty(e.Value<string>("parentID")));
			var missingParents = new HashSet<string>();
			var parentSamples = new List<DynamicEntity>();
			foreach (DynamicEntity child in samplesWithParent) {
				string parentID = child.Value<string>("ParentID");
				// Each parent found in the batch is kept once, and a parent missing from the batch
				// is queued for a single database lookup below.
				DynamicEntity queuedParent = entitiesToInsert.FirstOrDefault(e => e.Table.FullName == "PnS_Sample" && e.ID.Equals(parentID));
				if (queuedParent != null && !parentSamples.Any(p => p.ID == parentID)) {
					parentSamples.Add(queuedParent);
				} else if (queuedParent == null) {
					missingParents.Add(parentID);
				}
			}

			// All missing parents are read with one query that filters ID against the collected
			// set.
			if (missingParents.Any()) {
				parentSamples.AddRange(adapter.ExecuteQueryDefinition(new QueryDefinition {
					View = _saveService.Model.FindTable("Sample"),
					FilterExpression = new QueryDefinition.Filter(new QueryDefinition.Field("ID"), "in", missingParents.ToList())
				}, false).Rows);
			}

			foreach (DynamicEntity child in samplesWithParent) {
				string parentID = child.Value<string>("ParentID");
				var foundParent = parentSamples.FirstOrDefault(p => p.ID.Equals(parentID));
				// If a child's parent is in neither the batch nor the database, a user-facing
				// error is thrown and the whole step stops.
				if (foundParent == null) {
					throw new UserMessageException(ErrorCode.SQLReadFailed, $"ParentID {parentID} could not be found. Child sample: {child}", "");
				}
				FieldHelper.SetDefault(child, "AnimalID", foundParent.Value("AnimalID"));
				FieldHelper.SetDefault(child, "BatchID", foundParent.Value("BatchID"));
				FieldHelper.SetDefault(child, "CompoundID", foundParent.Value("CompoundID"));
				FieldHelper.SetDefault(child, "PlasmidID", foundParent.Value("PlasmidID"));
				FieldHelper.SetDefault(child, "ControlType", foundParent.Value("ControlType"));
				FieldHelper.SetDefault(child, "Description", foundParent.Value("Description"));
				FieldHelper.SetDefault(child, "Content", foundParent.Value("Content"));
				FieldHelper.SetDefault(child, "DonorID", foundParent.Value("DonorID"));
				FieldHelper.SetDefault(child, "AnimalID", foundParent.Value("AnimalID"));
				// IsControl is always copied, so the parent's value overwrites the child's own,
				// unlike the default-only fields above.
				child["IsControl"] = foundParent["IsControl"];
				// The child takes the parent's name only when the child has no name or is named
				// after its own ID. The parent's name must also be set and differ from the
				// parent's ID, compared without case.
				if ((string.IsNullOrEmpty(child.Value<string>("Name")) || child.Value<string>("Name").Equals(child.ID))
					&& foundParent.Value<string>("Name")?.Equals(foundParent.ID,StringComparison.InvariantCultureIgnoreCase) == false)
					child["Name"] = foundParent["Name"];

				var childTags = child.Value<JArray>("Tags");
				var parentTags = foundParent.Value<JArray>("Tags");
				if (childTags == null)
					child["Tags"] = parentTags;
				else if (parentTags != null) {
					// With both lists present, the result is the child's tags followed by the
					// parent's, duplicates kept, stored as a serialized JSON string rather than an
					// array.
					var tags = new List<object>(childTags.Values());
					tags.AddRange(parentTags.Values());
					child["Tags"] = JsonConvert.SerializeObject(tags);
				}

				var childAttributes = child.Value<JObject>("Attributes");
				var parentAttributes = foundParent.Value<JObject>("Attributes");
				if (childAttributes == null)
					child["Attributes"] = parentAttributes;
				else if (parentAttributes != null) {
					// Keys the child already has keep the child's value, and only the keys it
					// lacks are copied from the parent.
					foreach (var kvp in parentAttributes) {
						if (childAttributes[kvp.Key] == null)
							childAttributes[kvp.Key] = kvp.Value;
					}
				}
			}
		}
	}
}
