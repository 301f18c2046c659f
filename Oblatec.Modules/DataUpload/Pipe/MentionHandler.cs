using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Entities;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Oblatec.Modules.DataUpload.Pipe
{
	/// <summary>
	/// Handles scanning text for all the data-entity and xrefs
	/// </summary>
	public class MentionHandler : EntityPipe
	{
		/// <summary>
		/// The leading greedy .* makes each match land on the last data-entity attribute in the
		/// string, line breaks included, so the loop rewrites mentions from last to first.
		/// </summary>
		private static Regex dataEntityReg = new Regex("^.*(data-entity=\")([^\"]+)\"", RegexOptions.Singleline);
		/// <summary>
		/// Greedy like dataEntityReg, so each pass finds the last remaining xref attribute.
		/// </summary>
		private static Regex xRefReg = new Regex("^.*(xref=\")([^\"]+)\"", RegexOptions.Singleline);
		private readonly Table XRefTable;

		public MentionHandler(SaveEntitiesService saveService) : base(saveService)
		{
			XRefTable = _saveService.Model.FindTable("XRef");
		}

		// Handles checking if data is an html blob and, if so, performing crud on the dataentity and xref attributes in order to perform association crud behavior
		public override bool HandleField(DynamicEntity entity, Column column, string fieldName, JToken value, DynamicEntity dbEntity)
		{
			//Html field
			if (column != null && column.Database.Type == "HTML") {
				// Another pipe may already have rewritten the field, e.g. FilePipe its images.
				var newValue = entity.HasField(column.Name) ? entity.Value<string>(column.Name) : value.Value<string>();
				var oldValue = dbEntity?.Value<string>(column.Name);

				//Ignore if no change
				if (newValue == null || (oldValue != null && newValue.Equals(oldValue)))
					return false;

				//Parse all the dataEntities and create new mentions
				if (newValue.Contains("data-entity=") && entity.State == DynamicEntity.EntityState.Insert) {
					entity[column.Name] = HandleDataEntityAttributes(entity, newValue);
					return true;
				}
				else if (newValue.Contains("xref=") || entity.State == DynamicEntity.EntityState.Update) {
					// Existing xrefs are loaded before new ones are queued, so this sync cannot
					// delete mentions added during this same save.
					var existingMentions = CheckMentions(entity["ID"].ToString());
					SyncMentions(existingMentions, newValue);
					if (newValue.Contains("data-entity=")) {
						entity[column.Name] = HandleDataEntityAttributes(entity, newValue);
					}
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// A mention of an entity of the same batch names it by its alias; once the alias has its
		/// ID, the xref attribute names the ID, as the mention's XRef does.
		/// </summary>
		public override void PostReplaceIDAliases(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate, Dictionary<string, string> aliases)
		{
			foreach (var entity in entitiesToInsert.Concat(entitiesToUpdate))
				foreach (var column in ((View)entity.Table).Columns.Where(c => c.Database.Type == "HTML" && (entity.Value<string>(c.Name)?.Contains("xref=") ?? false)))
					foreach (var alias in aliases)
						entity[column.Name] = entity.Value<string>(column.Name).Replace(":" + alias.Key + "\"", ":" + alias.Value + "\"");
		}

		/// <summary>
		/// Actual parsing method that strips the dataEntity attribute and inserts a xref attr type= id= attributes for future processing
		/// </summary>
		/// <param name="results">The list of mentions for this html body</param>
		/// <param name="html">Current html to process</param>
		private string ParseDataEntityAttribute(List<Match> results, string html)
		{
			string editedHtml = html;

			// Ends either when no attribute text is left or when the text remains but the regex no
			// longer matches, for example when the closing quote is missing.
			while (editedHtml.Contains("data-entity=")) {
				Match regexMatch = MapHtmlAttributes(dataEntityReg, editedHtml);
				if (!regexMatch.Success)
					break;

				// Removes the attribute name and its value but keeps the closing quote, then
				// re-inserts the same value under the name xref=, so each pass renames one
				// data-entity attribute.
				editedHtml = editedHtml.Remove(regexMatch.Groups[1].Index, regexMatch.Groups[1].Length + regexMatch.Groups[2].Length);
				editedHtml = editedHtml.Insert(regexMatch.Groups[1].Index, "xref=\"" + regexMatch.Groups[2].ToString());
				results.Add(regexMatch);
			}

			return editedHtml;
		}

		/// <summary>
		/// Responsible for stripping all dataEntity attributes and inserting new information at the top level record
		/// </summary>
		/// <param name="entity">The dynamic entity that requires a new mention</param>
		/// <param name="html">The current html to process</param>
		private string HandleDataEntityAttributes(DynamicEntity entity, string html)
		{
			var mentionData = new List<string[]>();
			var regexMatches = new List<Match>();

			var editedHtml = ParseDataEntityAttribute(regexMatches, html);

			foreach (var match in regexMatches) {
				// Mention values are read as "class:id"; index 0 is taken as the class and index 1
				// as the id.
				mentionData.Add(match.Groups[2].Value.Split(":"));
			}

			CreateNewMentions(entity, mentionData);

			return editedHtml;
		}

		/// <summary>
		/// Scan the html body for new or updated xrefs
		/// </summary>
		/// <param name="existingEntries">The xrefs already connected to the entity that are not being handled during data entity creation</param>
		/// <param name="html">The current html to process</param>
		private void SyncMentions(List<XRef> existingEntries, string html)
		{
			var editedHtml = html;
			var currentMentions = new List<string[]>();

			while (editedHtml.Contains("xref=")) {
				Match regexMatch = MapHtmlAttributes(xRefReg, editedHtml);
				if (!regexMatch.Success)
					break;

				// Deleting the matched attribute is what moves the loop forward; only the name and
				// value are removed, and they are not replaced.
				editedHtml = editedHtml.Remove(regexMatch.Groups[1].Index, regexMatch.Groups[1].Length + regexMatch.Groups[2].Length);
				currentMentions.Add(regexMatch.Groups[2].Value.Split(":"));
			}

			// Act accordingly
			RemoveMentions(existingEntries, currentMentions);
		}

		/// <summary>
		/// Query the xrefs that need to be attributed when about to update an html field
		/// </summary>
		/// <param name="fromID">The id of the current entity</param>
		private List<XRef> CheckMentions(string fromID)
		{
			// Uses a short-lived context and returns a materialized list, so the context can be
			// disposed safely.
			using (var context = _saveService.Dam.CreateEFContext())
				return context.XRefs.Where(x => x.FromID == fromID && x.Type == "Mention").ToList();
		}

		/// <summary>
		/// Remove old xrefs by comparing against capturedMentions
		/// </summary>
		/// <param name="mentions">The collection of xrefs that were created via dataEntity creation or xrefs that were retrieved from the database</param>
		/// <param name="capturedMentions">The newly parsed xrefs</param>
		private void RemoveMentions(List<XRef> mentions, List<string[]> capturedMentions)
		{
			foreach (var mention in mentions) {
				// An existing xref is deleted unless the html still names the same class and id.
				// Parsed values without a colon have no index 1, and that would throw here.
				if (!capturedMentions.Any(x => x[0].Equals(mention.ToClass) && x[1].Equals(mention.ToID))) {
					_saveService.Adapter.DeleteAssociatedRecord(mention.ID, "XRef");
				}
			}
		}

		/// <summary>
		/// Matches an attribute regex against the html so its groups can be read
		/// </summary>
		/// <param name="attributeRegex">Regex that is found as a static member of this class</param>
		/// <param name="html">The string to match</param>
		private Match MapHtmlAttributes(Regex attributeRegex, string html)
		{
			return attributeRegex.Match(html);
		}

		/// <summary>
		/// Save service must be called so the xref gets the correct prefix
		/// </summary>
		/// <param name="entity">The entity that the mention is about</param>
		/// <param name="mentionData">The list of dataentities found in the text</param>
		private void CreateNewMentions(DynamicEntity entity, List<string[]> mentionData)
		{
			foreach (var mention in mentionData) {
				// The XRef goes through GenerateInsert and is queued; it is not written here, so
				// it is saved along with the rest of the batch.
				_saveService.AddInsertEntity(_saveService.GenerateInsert(new DynamicEntity(XRefTable) {
					{ "Type", "Mention" },
					{ "FromID", entity["ID"] },
					{ "FromClass", entity["eClass"] },
					{ "ToClass", mention[0] },
					{ "ToID", mention[1] }
				}), false);
			}
		}
	}
}
