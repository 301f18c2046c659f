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
                    sb.AppL("  {0} {1} {2} {3},", column.Name, column.Database.OracleType + (""),
                        column.Database.AllowNull ? "" : "NOT NULL",
                        column.Database.IsPrimaryKey ? "PRIMARY KEY" : "");
                }
                // Removes the trailing comma of the last column line on the same two-character
                // line-break basis as the Oracle generator.
                sb.Remove(sb.Length - 3, 1);
                sb.AppL(");");
                sb.AppL("/\n");

                // Only a BIGINT first column gets a sequence and an insert trigger. Here both
                // names are built from the full table name.
                if (table.Columns[0].Database.Type == "BIGINT")
                {
                    sb.AppL("CREATE SEQUENCE Seq_{0};", table.FullName);
                    sb.AppL("/\n");

                    sb.AppL("CREATE OR REPLACE TRIGGER Trg_Insert_{0}", table.FullName);
                    sb.AppL("  BEFORE INSERT ON {0}", table.FullName);
                    sb.AppL("  FOR EACH ROW");
                    sb.AppL("BEGIN");
                    sb.AppL("  SELECT Seq_{0}.nextval INTO :new.id FROM dual;", table.FullName);
                    sb.AppL("END;");
                    sb.AppL("/\n");
                }
            }
            return sb.ToString();
        }
    }
}
