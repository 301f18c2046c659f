/*
 * Pairs the table of an associated record with groups of filters on it; QueryDefinition fills both
 * when parsing a subQuery filter, one array per nested JSON list.
 */
using Oblatec.Core.DataAccess.Model;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using System.Collections.Generic;

namespace Oblatec.Core.DataAccess.Queries
{
    public class SubQuery
    {
        public Table EClass { get; set; }

        public IEnumerable<QueryDefinition.Filter[]> Filters { get; set; }

        public SubQuery(Datamodel.Table eClass, IEnumerable<QueryDefinition.Filter[]> filters)
        {
            EClass = eClass;
            Filters = filters;
        }

        public SubQuery() {; }
    }
}
