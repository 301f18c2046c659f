using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Modules.DataUpload.Save;
using Table = Oblatec.Core.DataAccess.Model.Datamodel.Table;

namespace Oblatec.Modules.DataUpload.Pipe
{
    /// <summary>
    /// Saves file uploads and extracts base64 PNG images embedded in HTML fields into File records.
    /// </summary>
    public class FilePipe : EntityPipe
    {
        /// <summary>
        /// Temporary IDs built from this prefix, e.g. "#imgFile0E", are later swapped for real IDs
        /// inside the HTML.
        /// </summary>
        public const string IdAlias = "#imgFile";

        private readonly Table _fileTable;
        private static string _dataSrc = "data:image/png;base64,";
        private static Regex _imgRegex = new Regex($"src=\"{_dataSrc}(.*?)\"");
        /// <summary>
        /// Per-instance counter, so aliases are unique only within one FilePipe.
        /// </summary>
        private int _idCounter = 0;

        public FilePipe(SaveEntitiesService saveService) : base(saveService)
        {
            _fileTable = _saveService.Model.FindTable("File");
        }

        public override void CheckUpdatePermissions(Table table, DynamicEntity dbEntity, JObject json)
        {
            if ((table as View).Name != "File")
                return;

            var jsonFields = json.Properties().Select(p => p.Name).ToList().Select(k => k.ToLowerInvariant());
            // Only the content is locked; other File properties may still change.
            if (jsonFields.Contains("content"))
            {
                throw new UserMessageException(ErrorCode.ReadOnlyFields,
                    "Files are immutable and cannot be updated once uploaded.");
            }
        }

        public override void PostReplaceIDAliases(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate,
            Dictionary<string, string> aliases)
        {
            // The HTML holds the alias in its /api/file/ URL, so once real IDs are known each
            // alias is replaced in every HTML column of the subject.
            foreach (var alias in aliases.Where(a => a.Key.StartsWith(IdAlias)))
            {
                //Find the file to be replaced
                var fileEntity = entitiesToInsert.FirstOrDefault(e => e.ID == alias.Key);
                // Each alias with this prefix is expected to belong to a queued File insert;
                // otherwise fileEntity is null and this line throws.
                var subjectID = fileEntity.Value<string>("subjectID");

                //Look for subject in inserted entities
                var entity = entitiesToInsert.FirstOrDefault(e => e.ID == subjectID);

                //Look for subject being updated
                if (entity == null)
                    entity = entitiesToUpdate.FirstOrDefault(e => e.ID == subjectID);

                //Not found, continue
                if (entity == null)
                    continue;

                //Replace HTML editors with output
                foreach (var col in ((View) entity.Table).Columns.Where(c => c.Database.Type == "HTML"))
                {
                    // The trailing "E" in the alias stops "#imgFile1E" from also matching inside
                    // "#imgFile10E".
                    entity[col.Name] = entity.Value<string>(col.Name).Replace(alias.Key, alias.Value);
                }
            }
        }

        public override bool HandleField(DynamicEntity entity, Column column, string fieldName, JToken value, DynamicEntity dbEntity)
        {
            if (column != null && column.Database.Type == "HTML")
            {
                var content = value.Value<string>();
                var dbContent = dbEntity?.Value<string>(column.Name);

                //If the value stored in the db is exactly the same as the value sent, 
                //don't update and don't bother looking for payloads in the incoming data
                if (content == null || (dbContent != null && content.Equals(dbContent)))
                {
                    // A null clears the stored HTML.
                    if (content == null && dbContent != null)
                        entity[fieldName] = null;
                    return true;
                }

                //See if there are any embedded images which need saving
                var matches = _imgRegex.Matches(content);
                for (int i = 0; i < matches.Count; i++)
                {
                    var match = matches[i];
                    var fileData = match.Groups[1].ToString();

                    var aliasID = IdAlias + (_idCounter++) + "E";
                    _saveService.AddInsertEntity(
                        _saveService.GenerateInsert(
                            new DynamicEntity(_fileTable)
                            {
                                {"subjectID", entity.ID},
                                {"subjectClass", entity.Value<string>("eClass")},
                                {"id", aliasID},
                                {"content", Convert.FromBase64String(fileData)},
                                {"mediaType", "image/png"}
                            }));

                    // Remove the found image and replace it with our internal URL
                    var index = content.IndexOf(fileData);
                    // Cuts the data URI prefix along with the payload, leaving
                    // src="/api/file/<alias>".
                    content = (content.Substring(0, index - _dataSrc.Length) + "/api/file/" + aliasID + content.Substring(index + fileData.Length));
                }

                // Update the HTML field with our modifications
                entity[fieldName] = content;
                return true;
            }

            //Handles a file being serialized/deserialized
            if (fieldName == "content" && (entity.Table as View).FullName == "Core_File")
            {
                // File content arrives as base64 and is stored as bytes.
                entity[fieldName] = Convert.FromBase64String(value.Value<string>());
                return true;
            }

            // Insert new files attached to the entity, existing files are skipped
            if (fieldName == "files")
            {
                foreach (JObject innerJson in value as JArray)
                {
                    var accessType = innerJson.GetValue("accessType", StringComparison.OrdinalIgnoreCase);
                    var content = innerJson.GetValue("content", StringComparison.OrdinalIgnoreCase);
                    // Entries that have an accessType, or carry no content, are existing files and
                    // are skipped.
                    if (accessType != null || content == null)
                        continue;

                    var fileEntity =
                        _saveService.GenerateInsert(
                            new DynamicEntity(_fileTable)
                            {
                                {"subjectID", entity.ID},
                                {"subjectClass", entity.Value<string>("eClass")},
                                {"id", innerJson.GetValue("id", StringComparison.OrdinalIgnoreCase)?.Value<string>()}
                            },
                            innerJson);
                    _saveService.AddInsertEntity(fileEntity, true);
                }

                return true;
            }

            // Listed File properties are claimed and set on update so no other handler touches them.
            if ((entity.Table as View).FullName == "Core_File" && entity.State == DynamicEntity.EntityState.Update)
            {
                // Editable File properties are handled here when updating
                List<string> fields = new List<string> {"mediatype", "size", "name", "symlinkid", "subjectid", "subjectclass", "resultsetid", "status" };
                if (fields.Contains(fieldName.ToLowerInvariant()))
                {
                    // Like any other field, only a changed value is set.
                    var fieldValue = FieldHelper.GetFieldValue(column, value);
                    if (fieldValue?.ToString() != dbEntity?.Value(fieldName)?.ToString())
                        entity[fieldName] = fieldValue;
                    return true;
                }
            }
            return false;
        }
    }
}
