/*
 * Fills default values on dynamic entities and converts incoming JSON values into the CLR values
 * that match a column's database type. SetDefault and SetNotNullDefaultColumns fill fields from an
 * explicit value or from column defaults. SetNullValueTypes replaces missing or null numeric and
 * boolean fields with zero or false. GetFieldValue converts one JToken and uses
 * ExtractDateFromJToken for the date types. The only shared state is a static concurrent cache of
 * value-typed columns per table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;

namespace Oblatec.Modules.DataUpload.Save
{
    public class FieldHelper
    {
        /// <summary>
        /// Static cache shared across all calls and threads, keyed by table name; concurrent saves
        /// may fill it at once.
        /// </summary>
        static readonly ConcurrentDictionary<string, List<Column>> _cachedTableNullColumns = new ConcurrentDictionary<string, List<Column>>();

        public static void SetDefault(DynamicEntity entity,
            string fieldName,
            object value)
        {
            // A field already present, even with a null value, is left unchanged, and columns the
            // table lacks are never added.
            if (!entity.HasField(fieldName) && entity.Table.HasColumn(fieldName))
            {
                entity.Add(fieldName, value);
            }
        }

        public static void SetNotNullDefaultColumns(
                DynamicEntity entity)
        {
            // This selects NOT NULL columns with a non-empty DefaultValue whose field is absent or
            // null.
            var columns = entity.Table.Columns.Where(c => !c.Database.AllowNull && !string.IsNullOrEmpty(c.DefaultValue) && (!entity.HasField(c.Name) || entity.Value(c.Name) == null));
            foreach (var column in columns)
            {
                object o = null;
                if (column.ClrType == "bool")
                {
                    // Any default other than "0" becomes true.
                    o = column.DefaultValue != "0";
                }
                else if (column.ClrType == "int")
                {
                    // int.Parse throws if the default text is not a plain integer.
                    o = int.Parse(column.DefaultValue);
                }
                else if (column.ClrType == "string")
                {
                    // The first and last characters are dropped, so a default written as 'abc'
                    // yields abc.
                    o = column.DefaultValue.Substring(1, column.DefaultValue.Length - 2);
                }
                // For other CLR types o stays null. A field that is present with a null value is
                // set as well.
                entity[column.Name] = o;
            }
        }

        public static object GetFieldValue(Column column, JToken value)
        {
            // The raw text is kept in valueAsObject so the error message can show it. A token
            // whose text is empty returns null before any conversion.
            object valueAsObject = value.ToString();
            try
            {
                if (string.IsNullOrEmpty((string)valueAsObject))
                {
                    return null;
                }
                switch (column.Database.Type)
                {
                    case "INT":
                        valueAsObject = value.Value<int>();
                        break;
                    case "BIGINT":
                        valueAsObject = value.Value<long>();
                        break;
                    case "BIT":
                        valueAsObject = value.Value<bool>();
                        break;
                    case "FLOAT":
                        valueAsObject = value.Value<double>();
                        break;
                    case "DECIMAL":
                        // DECIMAL is read as a double and then cast, so it carries only double
                        // precision.
                        valueAsObject = ((decimal)value.Value<Double>());
                        break;
                    case "DATE":
                        var parsedDate = ExtractDateFromJToken(value);
                        // Only the date part is kept and the time of day is dropped.
                        valueAsObject = parsedDate!.Value.Date;
                        break;                    
                    case "DATETIME2":
                        valueAsObject = ExtractDateFromJToken(value);
                        break;
					// Database types not listed here fall through and return the token's text.
					case "BLOB":
                        var base64String = value.ToString();
                        var bytes = Convert.FromBase64String(base64String);
                        valueAsObject = bytes;
                        break;
					case "JSON":
						valueAsObject = value;
						break;
                }
            }
            catch (Exception ex)
            {
                // The failure is rethrown with the table and column name, and the original
                // exception becomes the inner exception.
                throw new Exception($"Error parsing value '{valueAsObject}' for field {column.Table.Name}.{column.Name}", ex);
            }
            return valueAsObject;
        }

        public static void SetNullValueTypes(DynamicEntity entity)
        {
            // Columns whose ClrType is bool, int, long, decimal or double are cached, excluding
            // IgnoreFields case-insensitively. If two threads fill the same table, TryAdd keeps
            // whichever list was stored first.
            if (!_cachedTableNullColumns.TryGetValue(entity.Table.FullName, out var columns))
            {
                var types = new List<string> {"bool", "int", "long", "decimal", "double"};
                columns = entity.Table.Columns.Where(c => !SaveEntitiesService.IgnoreFields.Contains(c.Name, StringComparer.OrdinalIgnoreCase) && types.Contains(c.ClrType)).ToList();
                _cachedTableNullColumns.TryAdd(entity.Table.FullName, columns);
            }

            foreach (var column in columns)
            {
                //if a null value is expected: set 0 or false
                if ((entity.HasField(column.Name) && entity.Value(column.Name) != null))
                {
                    continue;
                }
                object value = null;
                switch (column.ClrType)
                {
                    case "bool":
                        value = false;
                        break;
                    case "int":
                        value = 0;
                        break;
                    case "long":
                        value = (long)0;
                        break;
                    case "decimal":
                        value = decimal.Zero;
                        break;
                    case "double":
                        value = (double)0;
                        break;
                }

                if (value != null)
                {
                    entity[column.Name] = value;
                }
            }
        }

        static DateTime? ExtractDateFromJToken(JToken token)
        {
            var longDateString = token.Value<string>();
            // A token already parsed as a date is reformatted without any offset. A string token
            // is used as given.
            if (token.Type == JTokenType.Date)
            {
                longDateString = token.ToObject<DateTime>().ToString("yyyy-MM-ddTHH:mm:ss");
            }
            // Input containing '+' is rejected, such as a value ending in +02:00.
            if(longDateString.Contains("+"))
                throw new UserMessageException(ErrorCode.EntityInvalidProperties, "Time zones are not allowed in date time input", "For UTC fields, make sure to adjust for local time zone.");
            // Parsing into DateTimeOffset and returning its DateTime drops the offset and keeps
            // the clock time as written.
            var date = DateTimeOffset.Parse(longDateString);
            return date.DateTime;
        }
    }
}
