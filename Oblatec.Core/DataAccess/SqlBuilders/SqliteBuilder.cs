/*
 * Supplies the SQLite dialect of the same SqlBuilder fragments and also overrides how boolean
 * values are rendered. Audit rows go to a table named with a prefix rather than to a separate
 * schema.
 */
using System;
using System.Data;
using System.Text;

using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using static Oblatec.Core.DataAccess.Queries.QueryDefinition;

namespace Oblatec.Core.DataAccess.SqlBuilders {
    public class SqliteBuilder : SqlBuilder {
        public SqliteBuilder(ICurrentUserAccessor currentUserAccessor, Datamodel model) : base(currentUserAccessor, model) { }

        protected override string GeneratePaging(int fetch, int offset) {
            // The order is reversed from the SQL Server form: fetch 20 and offset 40 give "LIMIT
            // 20 OFFSET 40".
            return string.Format("LIMIT {0} OFFSET {1}", fetch, offset);
        }

        protected override string ReplaceNull(string field, string replacementValue, bool isString = true) {
            if(isString) {
                // As on SQL Server, quotes are doubled, null becomes '', and non-string values
                // stay raw.
                replacementValue = "'" + replacementValue?.Replace("'", "''") + "'";
            }
            return "ifnull(" + field + ", " + replacementValue + ")";
        }

        protected override string ReplaceJSON(Field field) {
            return "json_extract(" + field.Name + ", '$." + field.Path + "')";
        }

        protected override string InsertDeleteAuditEvent(string tableName, string columns) {
            StringBuilder sql = new StringBuilder();
            // For a table named Orders, this targets _Audit_Orders.
            sql.AppendLine($"INSERT INTO _Audit_{tableName} (AuditOP, ModifiedDate, ModifiedUtc, ModifiedBy, {columns})");
            // Copies the row by ID, so it must run before the delete; 'now' is UTC in SQLite, and
            // ModifiedDate is local time, as on the other backend.
            sql.AppendLine($"SELECT 'D' AS AuditOP, datetime('now', 'localtime') AS ModifiedDate, datetime('now') AS ModifiedUtc, @DeletedBy AS ModifiedBy, {columns} FROM {tableName} WHERE ID = @DeleteID");
            return sql.ToString();
        }

        public override string GetValue(Field field, string value) {
            // SQLite stores booleans as integers, so only the exact text "True" becomes 1. Any
            // other text, including "true" or null, becomes 0. All other types use the base
            // rendering.
            return field.DbType == DbType.Boolean ? value == "True" ? "1" : "0" : base.GetValue(field, value);
        }
    }
}
