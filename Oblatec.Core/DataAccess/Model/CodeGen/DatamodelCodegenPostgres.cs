using System;
using System.Text;
using Oblatec.Core.Utils;

namespace Oblatec.Core.DataAccess.Model.CodeGen
{
    public class DatamodelCodegenPostgres
    {
        /// <summary>
        /// Uses the same layout as the Oracle generator: one CREATE TABLE per table, each followed
        /// by a "/" separator line.
        /// </summary>
        public static string GenerateTables(System.Collections.Generic.IEnumerable<Datamodel.Table> tables)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var table in tables)
            {
                sb.AppL("CREATE TABLE {0}(", table.FullName);
                foreach (var column in table.Columns)
                {
                    sb.AppL("  {0} {1} {2} {3},", column.Name, column.Database.PostgresType + (!string.IsNullOrEmpty(column.Database.Size) && column.Database.Size != "MAX" ? "(" + column.Database.Size + ")" : ""),
                        column.Database.AllowNull ? "" : "NOT NULL",
                        column.Database.IsPrimaryKey ? "PRIMARY KEY" : "");
                }
                // Removes the trailing comma of the last column line, before the platform's line
                // break, as the Oracle generator does.
                sb.Remove(sb.Length - Environment.NewLine.Length - 1, 1);
                sb.AppL(");");
                sb.AppL("/\n");

                // Only a BIGINT first column gets a sequence, which fills it as the column's
                // default. The name is built from the full table name.
                if (table.Columns[0].Database.Type == "BIGINT")
                {
                    sb.AppL("CREATE SEQUENCE Seq_{0};", table.FullName);
                    sb.AppL("/\n");

                    sb.AppL("ALTER TABLE {0} ALTER COLUMN {1} SET DEFAULT nextval('Seq_{0}');", table.FullName, table.Columns[0].Name);
                    sb.AppL("/\n");
                }
            }
            return sb.ToString();
        }
    }
}
