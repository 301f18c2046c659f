/*
 * Supplies the SQL Server dialect of the fragments that the base SqlBuilder asks for: paging, null
 * replacement, JSON extraction and the delete-audit statement. Each method returns SQL text built
 * by string concatenation.
 */
using System.Text;

using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.Queries;
using static Oblatec.Core.DataAccess.Queries.QueryDefinition;
using Oblatec.Core.DataAccess.Model;

namespace Oblatec.Core.DataAccess.SqlBuilders {
    public class SqlServerBuilder : SqlBuilder {
        public SqlServerBuilder(ICurrentUserAccessor currentUserAccessor, Datamodel model) : base(currentUserAccessor, model) { }


        /// <summary>
        /// With fetch 20 and offset 40, this gives "OFFSET 40 ROWS FETCH NEXT 20 ROWS ONLY". SQL
        /// Server accepts this only after an ORDER BY clause.
        /// </summary>
        protected override string GeneratePaging(int fetch, int offset) {
            return string.Format("OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY", offset, fetch);
        }

        protected override string ReplaceNull(string field, string replacementValue, bool isString = true) {
            if(isString) {
                // Embedded quotes are doubled, so it's becomes 'it''s'. A null value becomes the
                // empty literal ''. When isString is false, the value is inserted unquoted.
                replacementValue = "'" + replacementValue?.Replace("'", "''") + "'";
            }
            return "ISNULL(" + field + ", " + replacementValue + ")";
        }

        protected override string ReplaceJSON(Field field) {
            // A Path of a.b yields JSON_VALUE(col, '$.a.b'). The path is inserted as given.
            return "JSON_VALUE(" + field.Name + ", '$." + field.Path + "')";
        }

        protected override string InsertDeleteAuditEvent(string tableName, string columns) {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine("INSERT INTO Audit." + tableName + " (AuditOP, ModifiedDate, ModifiedUtc, ModifiedBy, " + columns + ")");
            // Copies the row into the same-named table in the Audit schema, stamped 'D' with local
            // and UTC time. @DeletedBy and @DeleteID must be bound by the caller.
            sql.AppendLine("SELECT 'D' AS AuditOP, getdate() AS ModifiedDate, getutcdate() AS ModifiedUtc, @DeletedBy AS ModifiedBy, " + columns + " FROM " + tableName + " WHERE ID = @DeleteID");
            return sql.ToString();
        }
    }
}
