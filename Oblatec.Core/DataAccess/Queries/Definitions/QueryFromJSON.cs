/*
 * Builds a query on one table or view from a JSON request. It reads filters, fetch, offset,
 * sortings, operations and a column selection in turn, then ends with Validate. Model is set first
 * because adding a filter or sorting on an associated or foreign-key field looks up tables through
 * it to add a join.
 */
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common;
using Oblatec.Core.DataAccess.Model;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatec.Core.DataAccess.Queries.Definitions
{
    public class QueryFromJSON : QueryDefinition
    {
        public QueryFromJSON(Datamodel model, string tableOrViewName, JObject json, DatasetQueryScope scope)
        {
            this.Model = model;
            // fetch  the entity view
            View = model.FindView(tableOrViewName);

            IncludeEClassColumn = true;
            IncludeAccessTypeColumn = true;
            IncludeClobs = true;

            JToken filters;
            if (json != null && json.TryGetValue("filters", out filters))
            {
                // default filter to "and" each filter
                foreach (JObject filter in filters)
                {
                    // Filters are chained with AND onto FilterExpression in array order, and the
                    // first one becomes the root.
                    AddFilter(ParseJSONFilter(filter, scope), "AND");
                }
            }
            // fetch size
            if (json?["fetch"] != null)
            {
                Fetch = json["fetch"].Value<int>();
            }
            // offset result
            if (json?["offset"] != null)
            {
                Offset = json["offset"].Value<int>();
            }
            // sorting
            if (json?["sortings"] != null)
            {
                foreach (JObject sorting in json["sortings"])
                {
                    AddSorting(ParseJSONSorting(sorting));
                }
            }
            // operations on columns
            if (json?["operations"] != null)
            {
                Operations = json["operations"].ToObject<List<Operation>>();
            }
            // sub set of columns to retrieve
            if (json?["select"] != null)
            {
                // Names go through GetField, so dotted or slash paths resolve against view
                // columns; without select, Columns stays empty.
                foreach (var name in json["select"])
                {
                    Columns.Add(GetField((string)name));
                }
                // make sure we always fetch the version number for update scenarios
                if (View is Table tbl && tbl.IsUpdateable && !Columns.Any(c => c.Name.Equals("Version", StringComparison.OrdinalIgnoreCase)))
                {
                    // Version is added only for updateable tables, and only if the selection lacks
                    // it (compared case-insensitively).
                    Columns.Add(GetField("Version"));
                }
                // always add 'id' field to supply link keys to associated datapage
                if (View.Columns.Any(c => c.Name.Equals("id", StringComparison.OrdinalIgnoreCase)) && !Columns.Any(c => c.Name.Equals("ID", StringComparison.OrdinalIgnoreCase)))
                {
                    // ID is added only if the view has such a column and the selection lacks it.
                    Columns.Add(GetField("ID"));
                }
            }

            // Runs after every filter and sorting is in place; an unknown field name throws
            // UserMessageException.
            Validate();
        }
    }
}
