/*
 * Holds a query's rows; Count reflects the rows held, while Total is set separately by the caller.
 */
using System.Collections.Generic;

namespace Oblatec.Core.DataAccess.Queries
{
    public class QueryResult
    {
        public List<DynamicEntity> Rows { get; set; } = new List<DynamicEntity>();
        public long Count { get => Rows == null ? 0 : Rows.Count; }
        public long Total { get; set; }
    }
}
