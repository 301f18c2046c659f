/*
 * Turns OData-style query parameters ($top, $skip, $select, $orderby and $filter) into the paging,
 * column, sorting and filter state of a query on one view of a datamodel. The constructor sets the
 * model and the view, applies the endpoint options, parses the parameters and then validates. A
 * $filter value is split into parts that are joined with AND, and GetFilter reads each part.
 * GetFilter tries the function-call form first and falls back to the "field operator value" form.
 */
using Oblatec.Core.Common;
using Microsoft.Extensions.Primitives;
using Oblatec.Core.DataAccess.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Oblatec.Core.DataAccess.Queries.Definitions
{
    /// <summary>
    /// Handles simple OData requests. Capable of handling dynamic filtering based on field names, but otherwise expects the query to be defined within a specific model View.
    /// </summary>
    public class QueryFromODataURL : QueryDefinition
    {
        /// <summary>
        /// Reads a function-call filter. For example, contains(Name, 'abc') gives function
        /// "contains", field "Name" and text "abc", without the quotes.
        /// </summary>
        private static readonly Regex filterMethodInputRegex = new Regex("(\\w+)\\(\\s*(.*),\\s*'(.+)'\\s*\\)");
        /// <summary>
        /// Reads "field operator value". The field may carry one dot or slash, so "ent.Name eq 'x'"
        /// gives "ent.Name", "eq" and "'x'".
        /// </summary>
        private static readonly Regex filterRegex = new Regex("(\\w*\\.?/?\\w*)\\s+(\\w+)\\s+(.*)");
        /// <summary>
        /// This pattern and the next one only decide whether an "in" list holds numbers or quoted
        /// text.
        /// </summary>
        private static readonly Regex filterNumberValueRegex = new Regex("([\\d\\.],?)");
        private static readonly Regex filterTextValueRegex = new Regex("('.+',?)");
        /// <summary>
        /// Whitespace after a closing quote and comma is removed, so that the list can be split on
        /// "','".
        /// </summary>
        private static readonly Regex filterTextSep = new Regex("',\\s+");


        public QueryFromODataURL(Datamodel model, string viewName, IEnumerable<KeyValuePair<string, StringValues>> queryParams = null, bool forODataEndpoint = false)
        {
            Model = model;
            View = model.FindView(viewName);

            // Results for an OData endpoint leave out the access-type and class columns and keep
            // property names unchanged.
            if (forODataEndpoint)
            {
                IncludeAccessTypeColumn = false;
                IncludeEClassColumn = false;
                CamelCasePropertyNames = false;
            }
            ParseQueryParams(queryParams);
            Validate();
        }

        /// <summary>
        /// Parse the queryParams into the internal Columns, Sortings, Filters and Join structures.
        /// </summary>
        protected void ParseQueryParams(IEnumerable<KeyValuePair<string, StringValues>> queryParams)
        {
            if (queryParams == null)
                return;

            foreach (KeyValuePair<string, StringValues> q in queryParams)
            {
                // One key can carry several values, and each is applied in turn. A repeated $top
                // or $skip keeps the last value, while a repeated $select or $orderby adds to what
                // is already there.
                foreach (var val in q.Value)
                {
                    switch (q.Key)
                    {
                        case "$top":
                            // int.Parse throws on text that is not an integer.
                            Fetch = int.Parse(val);
                            break;
                        case "$skip":
                            Offset = int.Parse(val);
                            break;
                        case "$select":
                            // Spaces are removed before splitting, so "a, b" selects fields a and
                            // b.
                            Columns.AddRange(val.Replace(" ", "").Split(',').Select(x => GetField(x)));
                            break;
                        case "$orderby":
                            // "name desc, id" becomes ["name","desc"] and ["id"]. Any direction
                            // word other than DESC gives ASC, and with no direction word the
                            // Sorting default stays.
                            foreach (string[] arr in val.Split(',').Select(x => x.Trim().Split(' ')))
                            {
                                var sort = new Sorting { Field = GetField(arr[0]) };
                                if (arr.Length > 1)
                                    sort.Direction = arr[1].ToUpperInvariant() == "DESC" ? Sorting.Dir.DESC : Sorting.Dir.ASC;
                                AddSorting(sort);
                            }
                            break;
                        case "$filter":
                            // Only lowercase " and " splits the expression. "or" is never split,
                            // so every part is joined with AND.
                            foreach (string x in val.Split(" and ").Select(x => x.Trim()))
                                AddFilter(GetFilter(x), "AND");
                            break;
                    }
                }


            }
        }

        private Filter GetFilter(string part)
        {
            // Function call (odata filter function)
            Match match = filterMethodInputRegex.Match(part);
            if (match.Success)
                return new Filter(GetField(match.Groups[2].ToString()), match.Groups[1].ToString().ToLowerInvariant(), match.Groups[3].ToString());

            // non-function
            match = filterRegex.Match(part);
            // A part matching neither pattern cannot be read.
            if (!match.Success)
                throw new UserMessageException(ErrorCode.INPUT_INVALID, "The filter '" + part + "' could not be read.", "");

            Field field = GetField(match.Groups[1].ToString());
            string op = match.Groups[2].ToString().ToLowerInvariant();
            string value = match.Groups[3].ToString();

            // For "('a', 'b')", the parentheses are trimmed, then "'a','b'" is split on "','" into
            // "'a" and "b'", and the quotes are trimmed to give a and b. For "(1, 2)" the result
            // is "1" and "2". If neither pattern matches, the list stays null.
            if (op == "in")
            {
                value = value.Trim().TrimStart('(').TrimEnd(')');
                List<string> values = null;
                if (filterTextValueRegex.IsMatch(value))
                    values = filterTextSep.Replace(value, "',").Split("','").Select(v => v.Trim().TrimStart('\'').TrimEnd('\'')).ToList();
                else if (filterNumberValueRegex.IsMatch(value))
                    values = value.Split(',').Select(v => v.Trim()).ToList();
                return new Filter(field, "in", values);
            }
            else
            {
                if (value != null)
                    value = value.Trim().TrimStart('\'').TrimEnd('\'');

                // A literal null, quoted or not, becomes a C# null.
                if (value != null && value.ToLowerInvariant() == "null")
                    value = null; // odata is known to send eq null which requires postgres is null

                // These operators take no value, so any value text is dropped.
                if (op == "isnotempty" || op == "isempty" || op == "isnotnull" || op == "isnull")
                    return new Filter(field, op);

                // The value passes through GetValue with its field before the filter is built.
                string val = GetValue(field, value);
                return new Filter(field, op, val);
            }
        }
    }
}
