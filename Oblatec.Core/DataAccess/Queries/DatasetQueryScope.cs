/*
 * Holds a chain of result dictionaries, innermost first, so a name is resolved from the current
 * query level outward and an inner name hides an outer one. A child scope puts its own dictionary
 * in front of a copy of its parent's list, and because the dictionaries themselves are shared,
 * entries added to them later are still visible. Add writes only to the innermost dictionary.
 * ProcessLookup and LookupEntity resolve "$alias.field" against a single entity, while
 * ProcessArrayLookup collects one field across a collection.
 */
using Oblatec.Core.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Oblatec.Core.DataAccess.Queries
{
    /// <summary>
    /// Chain of named query results, searched from the innermost to the outermost level,
    /// used to resolve alias and collection references in queries
    /// </summary>
    public class DatasetQueryScope
    {
        readonly List<Dictionary<string, object>> scopeContent;

        public DatasetQueryScope()
        {
            scopeContent = new List<Dictionary<string, object>>();
            scopeContent.Add(new Dictionary<string, object>());
        }

        public DatasetQueryScope(Dictionary<string, object> childScopeContent, DatasetQueryScope parentScope)
        {
            scopeContent = new List<Dictionary<string, object>>();
            scopeContent.Add(childScopeContent);
            // Copies the parent's list of references, so the parent's chain is left unchanged
            // while its dictionaries stay shared.
            scopeContent.AddRange(parentScope.scopeContent);
        }

        public void Add(string key, object value)
        {
            scopeContent[0][key] = value;
        }

        private object Lookup(string alias)
        {
            var lookupItem = scopeContent.FirstOrDefault(x => x.ContainsKey(alias));

            if (lookupItem == null)
                throw new UserMessageException("Undefined alias: " + alias);

            return lookupItem[alias];
        }

        /// <summary>
        /// Takes "alias.field" with no "$", where the alias must name a list of entities; with
        /// deeper segments, as in "samples.data.unit.name", a JObject field is read with the token
        /// path "unit.name". Null values are skipped and duplicates removed.
        /// </summary>
        public List<string> ProcessArrayLookup(string lookup)
        {
            var items = lookup.Split('.');

            if (items.Length < 2)
                throw new UserMessageException("Invalid collection reference: " + lookup);

            var alias = items[0];
            var fieldName = items[1].ToLowerInvariant();
            var entityList = (List<DynamicEntity>)Lookup(alias);

            var results = new List<string>();

            if (entityList.Count == 0)
                return results;

            foreach (var entity in entityList)
            {
                KeyValuePair<string, object> field;

                try
                {
                    // Single throws when no key, or more than one key, matches ignoring case, and
                    // that error is rewrapped with the field and collection names.
                    field = entity.Single(x => x.Key.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase));
                }
                catch (Exception ex)
                {
                    throw new UserMessageException(ex, $"Unable to locate field '{fieldName}' in collection '{alias}'");
                }

                string fieldValue = null;

                if (field.Value is string)
                {
                    fieldValue = (string)field.Value;
                }
                else if (items.Length > 2 && field.Value is Newtonsoft.Json.Linq.JObject)
                {
                    var typedProperty = string.Join('.', items.Skip(2));
                    fieldValue = (string)((Newtonsoft.Json.Linq.JObject)field.Value).SelectToken(typedProperty);
                }

                if (fieldValue != null)
                {
                    results.Add(fieldValue);
                }

            }

            return results.Distinct().ToList();
        }

        /// <summary>
        /// Matches exactly one "$" alias and one field name, so deeper paths are rejected as
        /// invalid lookups.
        /// </summary>
        private static Regex reFieldLookup = new Regex(@"^\$(\w+)\.(\w+)$");

        public DynamicEntity LookupEntity(string fieldValue)
        {
            var match = reFieldLookup.Match(fieldValue);

            if (!match.Success)
                throw new UserMessageException("Invalid lookup: " + fieldValue);

            var alias = match.Groups[1].Value;

            return (DynamicEntity)Lookup(alias);
        }

        public string ProcessLookup(string fieldValue)
        {
            // Values not starting with "$", including null and empty ones, are returned unchanged;
            // a field whose value is not a string yields null.
            if (String.IsNullOrEmpty(fieldValue) || fieldValue[0] != '$')
                return fieldValue;

            var entity = LookupEntity(fieldValue);

            var match = reFieldLookup.Match(fieldValue);

            var fieldName = match.Groups[2].Value;

            var fieldValueEx = entity.Single(x => x.Key.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase));


            return fieldValueEx.Value as String;
        }
    }
}
