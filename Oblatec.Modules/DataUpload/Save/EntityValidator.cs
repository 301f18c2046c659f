/*
 * Checks a DynamicEntity against its table's column metadata before saving, and throws a
 * UserMessageException with ErrorCode.EntityInvalidProperties when a check fails. ValidateFields
 * runs four checks in a fixed order: unrecognized fields, missing required values, string lengths,
 * then DisplayID characters. An entity with several problems therefore reports only the first kind
 * found. Column and field lists derived per table are cached by Table.FullName in instance
 * dictionaries, so one validator reused over a batch builds them once per table.
 * ValidateRequireAuditEventFields is a separate check over the whole batch that pairs updated
 * entities with audit event rows being inserted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatec.Core.Common;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;

namespace Oblatec.Modules.DataUpload.Save
{
    public class EntityValidator
    {
        /// <summary>
        /// These caches are keyed by Table.FullName, filled the first time a table is seen and read
        /// for every later entity of that table.
        /// </summary>
        private readonly Dictionary<string, List<Column>> _cachedTableNullColumns = new Dictionary<string, List<Column>>();
        private readonly Dictionary<string, List<string>> _cachedTableNotRecognizedColumns = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, Dictionary<string, int>> _cachedTableStringColumnsWithSize = new Dictionary<string, Dictionary<string, int>>();

        public void ValidateFields(
            DynamicEntity entity)
        {
            ValidateNotRecognizedFields(entity);
            ValidateNotNullFields(entity);
            ValidateFieldSizes(entity);
            ValidateDisplayID(entity);
        }

        void ValidateDisplayID(DynamicEntity entity)
        {
            // The check runs only when the field is present.
            if (entity.HasField("DisplayID"))
            {
                var displayID = entity.Value<string>("DisplayID");
                foreach(var c in displayID)
                {
                    var charValue = (int)c;
                    // Allowed codes run from 33 to 126. A space (32) or 'é' (233) throws, while
                    // '!' (33) and '~' (126) pass.
                    if (charValue <= 32  || charValue >= 127)
                    {
                        throw new UserMessageException(ErrorCode.EntityInvalidProperties,
                            $"Not a valid character '{c}' in DisplayID in entity: " + entity,                            
                                "Only ASCII character from 33 to 126 are allowed as DisplayID, i.e. no spaces, etc.");
                    }
                }
            }
        }

        void ValidateNotRecognizedFields(
            DynamicEntity entity)
        {
            // The candidate names are computed from the entity passed on the first call for a
            // table and reused for later entities of that table.
            if(!_cachedTableNotRecognizedColumns.TryGetValue(entity.Table.FullName, out var fieldNames))
            {
                // "eClass" is excluded because it names the entity class and is not a table
                // column, and "projectIDs", which ProjectPipe keeps on the entity, because the
                // link table holds them.
                fieldNames = entity.Select(k => k.Key).Where(k => k != "eClass" && k != "projectIDs").ToList();
                _cachedTableNotRecognizedColumns.Add(entity.Table.FullName, fieldNames);
            }

            var notRecognizedFields = new List<string>();
            foreach(var fieldName in fieldNames)
            {
                // A field counts as unrecognized only if the table has no such column and its
                // value is non-null, so an unknown key sent as null is tolerated.
                if (!entity.Table.HasColumn(fieldName) && entity.Value(fieldName) != null)
                {
                    notRecognizedFields.Add(fieldName);
                }
            }

            // All offending names are collected first so one message lists them together.
            if (notRecognizedFields.Count > 0)
            {
                throw new UserMessageException(ErrorCode.EntityInvalidProperties,
                    "Field(s) not recognized: " + string.Join(",", notRecognizedFields) + " in entity: " + entity,
                    "");
            }
        }

        void ValidateNotNullFields(
            DynamicEntity entity)
        {
            if (!_cachedTableNullColumns.TryGetValue(entity.Table.FullName, out var columns))
            {
                // Required columns are those that do not allow NULL, minus
                // SaveEntitiesService.IgnoreFields matched case-insensitively.
                columns = entity.Table.Columns.Where(c => !SaveEntitiesService.IgnoreFields.Contains(c.Name, StringComparer.InvariantCultureIgnoreCase))
                                              .Where(c => !c.Database.AllowNull)
                                              .ToList();
                _cachedTableNullColumns.Add(entity.Table.FullName, columns);
            }

            var nullPropertiesFields = new List<string>();
            // For a modified entity only fields actually sent are checked. An absent field keeps
            // its stored value, but an explicit null fails.
            if(entity.State == DynamicEntity.EntityState.Modified)
            {
                foreach (var column in columns)
                {
                    if(entity.HasField(column.Name) && entity.Value(column.Name) == null)
                    {
                        nullPropertiesFields.Add(column.Name);
                    }
                }
            }
            else if (entity.State == DynamicEntity.EntityState.New)
            {
                foreach (var column in columns)
                {
                    // A new entity fails on a required column only if the column has no default
                    // and the field is absent or null, so a NOT NULL column with a default may be
                    // omitted. Entities in other states are not checked.
                    if (string.IsNullOrEmpty(column.DefaultValue) && (!entity.HasField(column.Name) || entity[column.Name] == null))
                    {
                        nullPropertiesFields.Add(column.Name);
                    }
                }
            }

            if (nullPropertiesFields.Count > 0)
            {
                throw new UserMessageException(ErrorCode.EntityInvalidProperties,
                    "NULL not allowed in the following field(s): " + string.Join(", ", nullPropertiesFields) +
                    " in entity: " + entity.Value<string>("EClass") + " " + entity.ID + " " + entity.Value<string>("Name"),
                    "");
            }
        }

        public void ValidateRequireAuditEventFields(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate)
        {
            // Only updates that send a column flagged RequireAuditEvent need an audit event, and
            // inserts never do. The early return skips scanning the inserts when no update
            // qualifies.
            var entities = entitiesToUpdate.Where(e => e.Table.Columns.Any(c => c.RequireAuditEvent && e.HasField(c.Name)));
            if (!entities.Any()) return;

            var auditEvents = entitiesToInsert.Where(e => e.Table.FullName == "Log_AuditEvent");
            // An update is matched when some Log_AuditEvent insert in the same batch has SubjectID
            // equal to the entity's ID and SubjectClass equal to its eClass.
            var missingAuditEvent = entities.Where(e => !auditEvents.Any(ae =>
                ae.Value<string>("SubjectID") == e.ID &&
                ae.Value<string>("SubjectClass") == e.Value<string>("eClass")));
            if (missingAuditEvent.Any())
            {
                throw new UserMessageException(ErrorCode.EntityInvalidProperties,
                    "Cannot update the following entities, as one of the updated fields are missing an AuditEvent: " + string.Join(", ", missingAuditEvent),
                    "Add an AuditEvent through the auditEvents array, e.g.: { eClass: 'Experiment', id: 'SomeID', auditEvents: [{ report: 'Changed...' }] }");
            }
        }

        void ValidateFieldSizes(
            DynamicEntity entity)
        {
            if (!_cachedTableStringColumnsWithSize.TryGetValue(entity.Table.FullName, out var columns))
            {
                // Only string columns with a numeric Size are length-checked, and an empty Size or
                // MAX means unbounded. Size goes through int.Parse, so a size of 50 gives a limit
                // of 50.
                columns = entity.Table.Columns.Where(c => c.Database.IsStringType && !string.IsNullOrEmpty(c.Database.Size) && !c.Database.Size.Equals("MAX", StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(c => c.Name, c => int.Parse(c.Database.Size));
                _cachedTableStringColumnsWithSize.Add(entity.Table.FullName, columns);
            }

            var validateSizedField = new List<string>();
            foreach(var columnName in columns.Keys)
            {
                // A column absent from the entity is skipped, so only sent values are measured.
                if (!entity.HasField(columnName)) continue;

                var value = entity.Value<string>(columnName);
                // Null, empty and '#'-prefixed values are skipped. Otherwise a 51-character value
                // in a size-50 column is reported.
                if(!string.IsNullOrEmpty(value) && value[0] != '#' && value.Length > columns[columnName])
                {
                    validateSizedField.Add(columnName);
                }
            }

            if (validateSizedField.Count > 0)
            {
                throw new UserMessageException(ErrorCode.EntityInvalidProperties,
                    "The size of the values of the following field(s) are too large: " + string.Join(", ", validateSizedField) + " in entity: " + entity,
                    "");
            }
        }
    }
}
