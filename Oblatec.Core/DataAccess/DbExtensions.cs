/*
 * Small helpers for raw data readers and column lists: the reader getters return null for a
 * database NULL instead of throwing, and ContainsName tests for a column name while ignoring case.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using static Oblatec.Core.DataAccess.Model.Datamodel;

namespace Oblatec.Core.DataAccess
{
    public static class DbExtensions
    {
        public static string GetStringOrNull(this IDataReader reader, int iCol)
        {
            if (reader.IsDBNull(iCol)) return null;
            return reader.GetString(iCol);
        }

        public static DateTime? GetDateTimeOrNull(this IDataReader reader, int iCol)
        {
            if (reader.IsDBNull(iCol)) return null;
            return reader.GetDateTime(iCol);
        }

        public static bool ContainsName(this List<Column> columns, string columnName)
        { 
            // Compared with the invariant culture, so "SampleID" and "sampleid" match.
            return columns.Any(c => c.Name.Equals(columnName, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
