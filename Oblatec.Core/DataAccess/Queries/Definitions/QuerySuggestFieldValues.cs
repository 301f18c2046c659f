/*
 * Builds a suggestion query of up to 20 distinct, non-null values of one field in a class's view,
 * sorted by that field. Given search text, it keeps only values that contain it. When the field is
 * a foreign key to a table with a Name column, the query joins that table, returns its name and
 * also matches the text against that name.
 */
using Oblatec.Core.DataAccess.Model;
using System.Collections.Generic;
using System.Linq;

namespace Oblatec.Core.DataAccess.Queries.Definitions
{
    public class QuerySuggestFieldValues : QueryFromODataURL
    {
        public QuerySuggestFieldValues(Datamodel model, string eClass, string field, string queryStr = null, IEnumerable<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>> queryParams = null)
            :base(model, eClass, queryParams, false)
        {
            // The field is returned under the alias "value".
            Columns.Add(GetField(field, "as value"));
            AddSorting(new Sorting { Field=GetField(field) });
            AddFilters(model, field, queryStr);
            IncludeAccessTypeColumn = false;
            IncludeEClassColumn = false;
            IsDistinct = true;
            DistinctColumn = GetField(field);
            Fetch = 20;
            Validate();
        }

        private void AddFilters(Datamodel model, string field, string queryStr)
        {
            Filter filter = null;
            if (!string.IsNullOrEmpty(queryStr))
            {
                filter = new Filter(GetField(field), "contains", queryStr);
            }

            // The column lookup ignores case. A field that is not in the view gets no join.
            Datamodel.Column column = View.Columns.FirstOrDefault(x => x.Name.Equals(field, System.StringComparison.InvariantCultureIgnoreCase));
            if (!string.IsNullOrEmpty(column?.Database.ForeignKeyTo))
            {
                Datamodel.Table referenced = model.FindTable(column.Database.ForeignKeyTo);
                if (referenced.Columns.ContainsName("Name"))
                {
                    Columns.Add(new Field("fk.name", null, "as name"));
                    // The field name is written straight into the join condition.
                    Joins.Add(new Join(referenced.FullName, "fk", $"fk.ID = ent.{field}"));
                    if (!string.IsNullOrEmpty(queryStr))
                    {
                        // The filter becomes (field contains text) OR (fk.name contains text).
                        filter = new Filter(filter, "OR", new Filter(GetField("fk.name"), "contains", queryStr));
                    }
                }
            }

            if (filter != null)
                 AddFilter(filter, "AND");

            // Null values are excluded in every case, with or without search text.
            AddFilter(new Filter(GetField(field), "isnotnull"), "AND");
        }
    }
}
