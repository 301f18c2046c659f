/*
 * Schemaless row held as a dictionary from field name to value, with case-insensitive keys. It is
 * tied to a datamodel Table and to a State that says whether it is being queried, inserted or
 * updated. ID and AccessType are views over dictionary entries, and the Value helpers read fields
 * that may be absent.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using static Oblatec.Core.DataAccess.Model.Datamodel;

namespace Oblatec.Core.DataAccess.Queries
{
    public class DynamicEntity : Dictionary<string, object>
    {
        /// <summary>
        /// New, Modified and Updated are aliases with the same numeric values as Insert and Update,
        /// so they compare equal to them.
        /// </summary>
        public enum EntityState
        {
            Query,
            Insert,
            Update,
            Unknown,
            New = Insert,
            Modified = Update,
            Updated = Update
        }

        /// <summary>
        /// Ordinal ignore-case keys make "ID", "Id" and "id" the same field.
        /// </summary>
        public DynamicEntity() : base(StringComparer.OrdinalIgnoreCase)
        { }

        /// <summary>
        /// Chains to the parameterless constructor so the case-insensitive key comparer is kept.
        /// </summary>
        public DynamicEntity(Table table, EntityState state = EntityState.Query) : this()
        {
            Table = table;
            State = state;
        }

        [JsonIgnore]
        public Table Table { get; set; }

        [JsonIgnore]
        public string ID { get { return Value<string>("ID"); } set { this["ID"] = value; } }
        /// <summary>
        /// A missing accessType gives an empty string rather than null, and a stored non-string
        /// value reads as null.
        /// </summary>
        [JsonIgnore]
        public string AccessType { get { return ContainsKey("accessType") ? this["accessType"] as string : string.Empty; } set { this["accessType"] = value; } }
        [JsonIgnore]
        public EntityState State { get; set; } = EntityState.Query;

        public List<DynamicEntity> GetList(string fieldName)
        {
            // Throws when the field is missing or holds something other than a
            // List<DynamicEntity>.
            return (List<DynamicEntity>)this[fieldName];
        }

        public object Value(string fieldName)
        {
            return ContainsKey(fieldName) ? this[fieldName] : null;
        }

        public T Value<T>(string fieldName)
        {
            // A missing field gives null, which casts fine to a reference or nullable type but
            // throws for a non-nullable value type.
            return (T)Value(fieldName);
        }

        public bool HasField(string fieldName)
        {
            return ContainsKey(fieldName);
        }

        public override string ToString()
        {
            // With fields ID=a and Name=b, this prints "{", then "ID: a,", then " Name: b", then
            // "}" on separate lines; each entry after the first is indented by one space.
            return "{\n" + string.Join(",\n ", this.Keys.Select(k => string.Format("{0}: {1}", k, this[k]))) + "\n}";
        }

    }
}
