/*
 * Writes Oracle DDL and PL/SQL script text from Datamodel tables. GenerateTables and
 * GenerateAuditTables build CREATE TABLE statements through TypeWithSize and add a sequence plus a
 * BEFORE INSERT trigger that fills a key column from it. Each statement or block is followed by a
 * slash line. TruncateTables and InsertSequences each wrap their statements in one anonymous BEGIN
 * ... END block.
 */
using System;
using System.Linq;
using System.Text;
using Oblatec.Core.Utils;

namespace Oblatec.Core.DataAccess.Model.CodeGen
{
    public class DatamodelCodegenOracle
    {
        /// <summary>
        /// The Oracle type with the column's size; MAX types and types that carry their precision,
        /// such as NUMBER(10,0), take none.
        /// </summary>
        private static string TypeWithSize(Datamodel.Column column)
        {
            // With type VARCHAR2 and Size "50" this gives VARCHAR2(50), while NUMBER(10,0) with
            // Size "10" stays NUMBER(10,0).
            return column.Database.OracleType + (!string.IsNullOrEmpty(column.Database.Size) && column.Database.Size != "MAX" && !column.Database.OracleType.Contains("(") ? "(" + column.Database.Size + ")" : "");
        }

        public static string GenerateTables(System.Collections.Generic.IEnumerable<Datamodel.Table> tables)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var table in tables)
            {
                sb.AppL("CREATE TABLE {0}(", table.FullName);
                foreach (var column in table.Columns)
                {
                    // Empty NOT NULL or PRIMARY KEY slots leave extra spaces but keep the line
                    // shape. The primary key is declared inline on its column.
                    sb.AppL("  {0} {1} {2} {3},", column.Name, TypeWithSize(column),
                        column.Database.AllowNull ? "" : "NOT NULL",
                        column.Database.IsPrimaryKey ? "PRIMARY KEY" : "");
                }
                // Drops the comma after the last column. The line ends with a comma and the
                // platform's line break. A table with no columns would remove the wrong character.
                sb.Remove(sb.Length - Environment.NewLine.Length - 1, 1);
                sb.AppL(");");
                sb.AppL("/\n");

                // When the first column is BIGINT, a per-table sequence named from table.Name and
                // an insert trigger assign its next value to the id column of each new row.
                if (table.Columns[0].Database.Type == "BIGINT")
                {
                    sb.AppL("CREATE SEQUENCE Seq_{0};", table.Name);
                    sb.AppL("/\n");

                    sb.AppL("CREATE OR REPLACE TRIGGER TrgI_{0}", table.Name);
                    sb.AppL("  BEFORE INSERT ON {0}", table.FullName);
                    sb.AppL("  FOR EACH ROW");
                    sb.AppL("BEGIN");
                    sb.AppL("  SELECT Seq_{0}.nextval INTO :new.id FROM dual;", table.Name);
                    sb.AppL("END;");
                    sb.AppL("/\n");
                }
            }
            return sb.ToString();
        }

        public static string GenerateAuditTables(System.Collections.Generic.IEnumerable<Datamodel.Table> tables)
        {
            StringBuilder sb = new StringBuilder();
            // Only tables with DoAudit get an audit table, named A_ plus the short table name.
            foreach (var table in tables.Where(t => t.DoAudit))
            {
                sb.AppL("CREATE TABLE A_{0}(", table.Name);
                sb.AppL("  AuditID NUMBER(20,0) NOT NULL PRIMARY KEY,");
                sb.AppL("  AuditOp CHAR(1) NOT NULL,");
                // Source columns are copied with their types and nullability but without PRIMARY
                // KEY, so one source row can have many audit rows.
                foreach (var column in table.Columns)
                {
                    sb.AppL("  {0} {1} {2},", column.Name, TypeWithSize(column),
                          column.Database.AllowNull ? "" : "NOT NULL");
                }
                // The AuditOp line always precedes the columns, so even with no columns the comma
                // removed is a real trailing comma.
                sb.Remove(sb.Length - Environment.NewLine.Length - 1, 1);
                sb.AppL(");");
                sb.AppL("/\n");
                // The audit table has its own sequence, and its trigger fills AuditID from it on
                // every insert.
                sb.AppL("CREATE SEQUENCE SeqA_{0};", table.Name);
                sb.AppL("/\n");

                sb.AppL("CREATE OR REPLACE TRIGGER TrgIA_{0}", table.Name);
                sb.AppL("  BEFORE INSERT ON {0}", table.FullName);
                sb.AppL("  FOR EACH ROW");
                sb.AppL("BEGIN");
                sb.AppL("  SELECT SeqA_{0}.nextval INTO :new.AuditID FROM dual;", table.Name);
                sb.AppL("END;");
                sb.AppL("/\n");
            }

            return sb.ToString();
        }

        public static string TruncateTables(Datamodel model)
        {
            StringBuilder sb = new StringBuilder();
            // "BEGIN " has no line break, so the first DELETE follows it on the same line. Rows
            // are removed with DELETE in model.Tables order.
            sb.Append("BEGIN ");
            foreach (var table in model.Tables)
                sb.AppL("DELETE FROM {0};", table.FullName);
            sb.AppL("END;");
            return sb.ToString();
        }

        public static string InsertSequences(Datamodel model)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("BEGIN ");

            foreach (var table in model.Tables)
            {
                // Only "PrimaryEntity" tables get a Core_Sequence row, each starting at NextValue
                // 1, the same shape as the Barcode row in SeedData.
                if (table.TableCategory != "PrimaryEntity")
                    continue;
                sb.AppL("INSERT INTO Core_Sequence(ID, NextValue, Prefix, MinDigits)");
                sb.AppL("VALUES ('{0}', 1, '{1}', {2});", table.SequenceID, table.IDPrefix, table.IDMinDigits);
            }
            sb.AppL("END;");
            return sb.ToString();
        }
    }
}
