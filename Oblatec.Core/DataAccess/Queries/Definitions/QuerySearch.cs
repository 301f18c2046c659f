/*
 * Sets up a distinct search over the Entity view that matches the @SearchTerm parameter against
 * ID, Name, ExternalID and Searchables. When the query parameters give no sorting, results come
 * newest-modified first, and when they give no fetch size, 20 rows are returned.
 */
using Oblatec.Core.DataAccess.Model;
using System.Collections.Generic;

namespace Oblatec.Core.DataAccess.Queries.Definitions
{
    public class QuerySearch : QueryFromODataURL
    {
        public QuerySearch(Datamodel model, IEnumerable<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>> queryParams = null)
            :base(model, "Entity", queryParams, false)
        {
            IsDistinct = true;
            IncludeAccessTypeColumn = false;
            IncludeEClassColumn = false;
            CustomWhere = "(ent.ID LIKE @SearchTerm OR ent.Name LIKE @SearchTerm OR ent.ExternalID LIKE @SearchTerm OR ent.Searchables LIKE @SearchTerm)";
            if (Sortings.Count == 0)
                Sortings = new List<Sorting>() { new Sorting() { Field = new Field("modifiedUtc"), Direction = Sorting.Dir.DESC } };

            // A $top of 0 is treated the same as no $top.
            if (Fetch == 0)
                Fetch = 20;

            // Runs again because the settings changed after the base constructor validated.
            Validate();
        }
    }
}
