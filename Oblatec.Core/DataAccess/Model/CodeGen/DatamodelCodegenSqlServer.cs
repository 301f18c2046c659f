/*
 * Turns a datamodel of tables, columns, views and seed records into SQL Server script text, with
 * each batch ended by a SQL_STATEMENT_SEPARATOR marker line, and runs none of it itself.
 * InitializeDatabase chains the generators for a fresh database: identity tables, model tables,
 * the audit schema and audit tables, audit triggers, sequences, views and seed data, in that
 * order. GenerateMissingColumns and GenerateAlterColumns produce upgrade steps and repeat each
 * change on the Audit-schema copy of an audited table. Index and trigger output is guarded by
 * existence checks or drop-and-recreate so it can be run again. Names, types, defaults and seed
 * values are concatenated into the text exactly as given.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Oblatec.Core.Utils;

namespace Oblatec.Core.DataAccess.Model.CodeGen
{
    /// <summary>
    /// SQL Server generator: each override builds its script in a StringBuilder and returns the
    /// text.
    /// </summary>
    public class DatamodelCodegenSqlServer : DatamodelCodegenBase
    {
        /// <summary>
        /// Settings supplied at construction and kept for the generator's lifetime.
        /// </summary>
        private readonly Settings.OblatecSettings _oblatecSettings;

        public DatamodelCodegenSqlServer(Settings.OblatecSettings oblatecSettings)
        {
            _oblatecSettings = oblatecSettings;
        }

        /// <summary>
        /// Writes one CREATE TABLE per table with a line per column: name, type, optional (Size),
        /// the AllowNullString text, then PRIMARY KEY and DEFAULT clauses. There is no existence
        /// check, so the script suits tables that do not exist yet.
        /// </summary>
        public override string GenerateTables(IEnumerable<Datamodel.Table> tables)
        {
            var output = new StringBuilder();
            foreach (var table in tables)
            {
                output.AppL("CREATE TABLE {0}(", table.FullName);
                foreach (var column in table.Columns)
                {
                    output.Append(column.Name);
                    output.Append(" " + column.Database.SqlServerType);
                    // An empty Size writes no parentheses. For example, NVARCHAR with Size "50"
                    // gives NVARCHAR(50), and DECIMAL with "18,2" gives DECIMAL(18,2).
                    if (!string.IsNullOrEmpty(column.Database.Size))
                    {
                        output.Append("(" + column.Database.Size + ")");
                    }
                    output.Append(" " + column.Database.AllowNullString);
                    if (column.Database.IsPrimaryKey)
                    {
                        output.Append(" PRIMARY KEY");
                        // The match is exact and case-sensitive, so only the upper-case spellings
                        // BIGINT and INT get IDENTITY(1,1). For example, with AllowNullString "NOT
                        // NULL" the line reads Id BIGINT NOT NULL PRIMARY KEY IDENTITY(1,1), and
                        // any other key type gets no generated values.
                        if ((column.Database.SqlServerType == "BIGINT") || (column.Database.SqlServerType == "INT"))
                        {
                            output.Append(" IDENTITY(1,1)");
                        }
                    }
                    // The default is written verbatim, so DefaultValue must already be a SQL
                    // expression or a quoted literal, such as 0, 'N' or GETDATE().
                    if (column.DefaultValue != null)
                    {
                        output.Append(" DEFAULT " + column.DefaultValue);
                    }
                    output.AppendLine(",");
                }
                output.AppendLine(")");
                output.AppendLine("SQL_STATEMENT_SEPARATOR\n");
            }
            return output.ToString();
        }

        /// <summary>
        /// Runs three passes: unique indexes, indexes on foreign-key columns, and indexes the user
        /// asked for. Each statement is wrapped in an INDEXPROPERTY check on the dbo table, so
        /// running it again neither duplicates an index nor fails on a missing one.
        /// </summary>
        public override string GenerateIndices(IEnumerable<Datamodel.Table> tables)
        {
            var output = new StringBuilder();
            string indexName;

            // Check for unique indexes 
            foreach (var table in tables)
            {
                foreach (var column in table.Columns)
                {
                    // The name is built for every column, unique or not, because the non-unique
                    // branch needs it in order to drop. For example, column Email on table
                    // Core_User gives UQ_Email__Core_User.
                    indexName = "UQ_" + column.Name + "__" + table.FullName;
                    if (column.Database.Unique)
                    {
                        output.AppendLine(
            "IF INDEXPROPERTY(OBJECT_ID('dbo." + table.FullName + "'), '" + indexName + "', 'IndexID') IS NULL\r\n" +
            @"BEGIN
    CREATE UNIQUE INDEX " + indexName + " ON dbo." + table.FullName + " ( " + column.Name + @" )
END");
                    }
                    else
                    {
                        // A UQ_ index left over from when the column was unique is dropped here,
                        // so clearing Unique in the model removes the index on the next run.
                        output.AppendLine(
            "IF INDEXPROPERTY(OBJECT_ID('dbo." + table.FullName + "'), '" + indexName + "', 'IndexID') IS NOT NULL\r\n" +
            @"BEGIN
    DROP INDEX " + indexName + " ON dbo." + table.FullName + @"
END");
                    }
                }
            }

            // Foreign key added indices
            foreach (var table in tables.Where(x => x.Columns.Any(c => !string.IsNullOrEmpty(c.Database.ForeignKeyTo))))
            {
                // Creates an index named FK__<table>__<column> for each column with ForeignKeyTo
                // set. This pass only creates indexes: it writes no FOREIGN KEY constraint and
                // never drops the index if ForeignKeyTo is later cleared.
                foreach (var column in table.Columns.Where(c => !string.IsNullOrEmpty(c.Database.ForeignKeyTo)))
                {
                    output.AppendLine(
            "IF INDEXPROPERTY(OBJECT_ID('dbo." + table.FullName + "'), 'FK__" + table.FullName + "__" + column.Name + "', 'IndexID') IS NULL\r\n" +
            @"BEGIN
    CREATE INDEX FK__" + table.FullName + "__" + column.Name + " ON dbo." + table.FullName + " ( " + column.Name + @" )
END");
                }
            }

            // User specified indices
            foreach (var table in tables.Where(x => x.Columns.Any(c => c.Database.CreateIndex)))
            {
                // Same pattern with the CI__ prefix for columns flagged CreateIndex. Like the FK
                // pass, it creates indexes and never drops them.
                foreach (var column in table.Columns.Where(c => c.Database.CreateIndex))
                {
                    output.AppendLine(
            "IF INDEXPROPERTY(OBJECT_ID('dbo." + table.FullName + "'), 'CI__" + table.FullName + "__" + column.Name + "', 'IndexID') IS NULL\r\n" +
            @"BEGIN
    CREATE INDEX CI__" + table.FullName + "__" + column.Name + " ON dbo." + table.FullName + " ( " + column.Name + @" )
END");
                }
            }

            return output.ToString();
        }

        /// <summary>
        /// For each missing column, writes ALTER TABLE ADD with type, size and nullability, then a
        /// default taken from the model's DefaultValue or from UpgradeDefaultValue. The same column
        /// is then added to the table's Audit copy if the table is audited.
        /// </summary>
        public override string GenerateMissingColumns(DatamodelDifferences differences)
        {
            var output = new StringBuilder();
            foreach (var column in differences.MissingColumns)
            {
                // The column name and its type land on separate lines; SQL treats the line break
                // as whitespace, so together they form one ADD clause.
                output.AppendLine("ALTER TABLE " + column.Table.FullName + " ADD " + column.Name);
                output.Append(column.Database.SqlServerType ?? "");

                if (!string.IsNullOrEmpty(column.Database.Size))
                {
                    output.Append("(" + column.Database.Size + ")");
                }
                // This line ends the ADD definition without a separator, so a DEFAULT written next
                // still belongs to the same statement.
                output.AppendLine(" " + column.Database.AllowNullString);

                // If there is no default value from the datamodel and the UpgradeDefaultValue has been explicitly set 
                // To prevent Server error 4921 from being raised when adding the required default default through an intermediate update
                if (string.IsNullOrEmpty(column.DefaultValue) && !string.IsNullOrEmpty(column.Database.UpgradeDefaultValue) && !column.Database.AllowNull)
                {
                    // For example, NOT NULL column Qty INT with an empty DefaultValue and
                    // UpgradeDefaultValue 0 gives ADD Qty INT NOT NULL DEFAULT 0. SQL Server then
                    // fills existing rows with 0 and the ADD succeeds; a separate ALTER COLUMN
                    // batch restating INT NOT NULL follows.
                    output.AppendLine("DEFAULT " + column.Database.UpgradeDefaultValue);
                    output.AppendLine("SQL_STATEMENT_SEPARATOR");
                    output.AppendLine("ALTER TABLE " + column.Table.FullName + " ALTER COLUMN " + column.Name);
                    output.Append(column.Database.SqlServerType ?? "");
                    if (!string.IsNullOrEmpty(column.Database.Size))
                    {
                        output.Append("(" + column.Database.Size + ")");
                    }
                    output.AppendLine(" " + column.Database.AllowNullString);
                }
                // Else if we have a default from the datamodel apply it as we did before
                else if (!string.IsNullOrEmpty(column.DefaultValue))
                {
                    // Reached only when the model has a default. It wins over UpgradeDefaultValue,
                    // because the first branch requires DefaultValue to be empty.
                    output.AppendLine("DEFAULT " + column.DefaultValue);
                }
                output.AppendLine("SQL_STATEMENT_SEPARATOR");

                // The IF EXISTS guard makes this a no-op when the Audit table is absent. The audit
                // column gets only type and size, with no nullability or default, matching how
                // GenerateAuditTables writes audit columns.
                if (column.Table.DoAudit)
                {
                    output.AppL("IF EXISTS ( SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Audit' AND TABLE_NAME = '{0}' )", column.Table.FullName);
                    output.AppL("BEGIN");
                    output.AppendLine("ALTER TABLE Audit." + column.Table.FullName + " ADD " + column.Name + " ");
                    output.Append(column.Database.SqlServerType ?? "");
                    if (!string.IsNullOrEmpty(column.Database.Size))
                    {
                        output.Append("(" + column.Database.Size + ")");
                    }
                    output.AppendLine();
                    output.AppL("END");
                    output.AppL("SQL_STATEMENT_SEPARATOR\n");
                }
            }
            return output.ToString();
        }


        /// <summary>
        /// Each pair holds the column as it exists (Item1) and its target definition (Item2). For
        /// each pair the script drops the current default, backfills NULLs when the column becomes
        /// NOT NULL, alters the type, re-adds the model default and repeats the type change on the
        /// Audit copy.
        /// </summary>
        public override string GenerateAlterColumns(List<System.Tuple<Datamodel.Column, Datamodel.Column>> differentColumns)
        {
            var output = new StringBuilder();
            foreach (var columnPair in differentColumns)
            {
                var existingColumn = columnPair.Item1;
                var newColumn = columnPair.Item2;

                // The constraint name comes from the table's Group and Name and the column, so
                // each altered column re-adds a default of its own.
                var dfcName = "DF_" + newColumn.Table.Group + "_" + newColumn.Table.Name + "_" + newColumn.Name;

                // The column's default constraint, whatever its name, is dropped first because SQL
                // Server will not alter a column that a default constraint is bound to. It is
                // re-added after the ALTER only when the new column has a default.
                output.AppendLine("DECLARE @dfc sysname = QUOTENAME((SELECT name FROM sys.default_constraints WHERE parent_object_id = OBJECT_ID('" + newColumn.Table.FullName + "') AND parent_column_id = COLUMNPROPERTY(OBJECT_ID('" + newColumn.Table.FullName + "'), '" + newColumn.Name + "', 'ColumnId')))");
                // QUOTENAME yields NULL when the subquery finds no constraint, so the drop is
                // skipped for a column without a default. The brackets keep an unusual name valid
                // inside the EXEC string.
                output.AppendLine("IF @dfc IS NOT NULL");
                output.AppendLine("BEGIN");
                // ReSharper disable once StringLiteralTypo
                output.AppendLine("EXEC('ALTER TABLE " + newColumn.Table.FullName + " DROP CONSTRAINT ' + @dfc)");
                output.AppendLine("END");
                output.AppendLine("SQL_STATEMENT_SEPARATOR");

                // Only a nullable-to-NOT-NULL change needs a backfill, because the ALTER below
                // would be refused while NULLs remain. UpgradeDefaultValue is preferred; for
                // example, with it empty and DefaultValue 0, the script reads UPDATE T SET Qty = 0
                // WHERE Qty IS NULL.
                if (!newColumn.Database.AllowNull && existingColumn.Database.AllowNull)
                {
                    var defaultValue = string.IsNullOrEmpty(newColumn.Database.UpgradeDefaultValue) ? newColumn.DefaultValue : newColumn.Database.UpgradeDefaultValue;
                    output.AppendLine("UPDATE " + newColumn.Table.FullName + " SET " + newColumn.Name + " = " + defaultValue + " WHERE " + newColumn.Name + " IS NULL");
                    output.AppendLine("SQL_STATEMENT_SEPARATOR");
                }
                // The ALTER restates the whole definition: type, optional size and
                // AllowNullString.
                output.Append("ALTER TABLE " + newColumn.Table.FullName + " ALTER COLUMN " + newColumn.Name + " " + newColumn.Database.SqlServerType);
                if (!string.IsNullOrEmpty(newColumn.Database.Size))
                {
                    output.Append("(" + newColumn.Database.Size + ")");
                }
                output.AppendLine(" " + newColumn.Database.AllowNullString);

                // The default goes back under the fixed DF_ name; for example, group Core, table
                // Item and column Qty give DF_Core_Item_Qty. A new definition without a default
                // leaves the column with none, since the old one was dropped above.
                if (!string.IsNullOrEmpty(newColumn.DefaultValue))
                {
                    output.AppendLine("SQL_STATEMENT_SEPARATOR");
                    // ReSharper disable once StringLiteralTypo
                    output.AppendLine("ALTER TABLE " + newColumn.Table.FullName + " ADD CONSTRAINT " + dfcName + " DEFAULT " + newColumn.DefaultValue + " FOR " + newColumn.Name);
                }
                output.AppendLine("SQL_STATEMENT_SEPARATOR");

                // On the audit copy only type and size change. Nullability is left unspecified
                // there, so existing audit rows are not checked against the main column's NOT
                // NULL.
                if (newColumn.Table.DoAudit)
                {
                    output.AppL("IF EXISTS ( SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Audit' AND TABLE_NAME = '{0}' )", newColumn.Table.FullName);
                    output.AppL("BEGIN");
                    output.Append("ALTER TABLE Audit." + newColumn.Table.FullName + " ALTER COLUMN " + newColumn.Name + " " + newColumn.Database.SqlServerType);
                    if (!string.IsNullOrEmpty(newColumn.Database.Size))
                    {
                        output.Append("(" + newColumn.Database.Size + ")");
                    }
                    output.AppendLine();
                    output.AppendLine("END");
                    output.AppendLine("SQL_STATEMENT_SEPARATOR");
                }
            }

            return output.ToString();
        }



        /// <summary>
        /// Creates the Audit schema if needed, then a shadow table for each audited table that does
        /// not have one yet.
        /// </summary>
        public override string GenerateAuditTables(IEnumerable<Datamodel.Table> tables)
        {
            var output = new StringBuilder();
            output.AppL("IF NOT EXISTS ( SELECT schema_name FROM information_schema.schemata WHERE schema_name = 'Audit' )");
            output.AppL("BEGIN");
            // CREATE SCHEMA must be the only statement in its batch; running it through
            // sp_executesql lets it sit inside the IF.
            output.AppL("  EXEC sp_executesql N'CREATE SCHEMA Audit'");
            output.AppL("END\n");

            // Audit tables that already exist are left as they are. Later column additions and
            // type changes reach them through the audit branches of GenerateMissingColumns and
            // GenerateAlterColumns.
            foreach (var table in tables.Where(t => t.DoAudit))
            {
                output.AppL("IF NOT EXISTS ( SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Audit' AND TABLE_NAME = '{0}' )", table.FullName);
                output.AppL("BEGIN");
                output.AppL("CREATE TABLE Audit.{0}(", table.FullName);
                output.AppL("  AuditID BIGINT NOT NULL PRIMARY KEY IDENTITY(1, 1),");
                output.AppL("  AuditOp CHAR(1) NOT NULL,");
                // Every source column is copied, read-only ones included, with type and size but
                // no nullability, key or default. For example, Name NVARCHAR with Size 100 becomes
                // Name NVARCHAR(100).
                foreach (var column in table.Columns)
                    output.AppL("  {0} {1}{2},", column.Name, column.Database.SqlServerType, !string.IsNullOrEmpty(column.Database.Size) ? "(" + column.Database.Size + ")" : "");

                output.AppL(")");
                output.AppL("END");
                output.AppL("SQL_STATEMENT_SEPARATOR\n");

            }
            return output.ToString();
        }

        /// <summary>
        /// For each audited table, drops and recreates an insert trigger and an update trigger that
        /// copy the affected rows into the Audit table.
        /// </summary>
        public override string GenerateAuditTriggers(IEnumerable<Datamodel.Table> tables)
        {
            var output = new StringBuilder();
            foreach (var table in tables.Where(t => t.DoAudit))
            {
                // Read-only columns are excluded, so their audit columns get no values from these
                // triggers. For example, writable columns Name and Status give fields "Name,
                // Status" and INSERT INTO Audit.T (AuditOP, Name, Status) SELECT 'I', Name, Status
                // FROM INSERTED.
                var fields = string.Join(", ", table.Columns.Where(c => c.ReadOnly == false).Select(c => c.Name));

                output.AppL("DROP TRIGGER IF EXISTS " + table.FullName + "_Insert");
                // CREATE TRIGGER must be the first statement in its batch, so the separator puts
                // the DROP in a batch of its own.
                output.AppL("SQL_STATEMENT_SEPARATOR");
                output.AppL("CREATE TRIGGER " + table.FullName + "_Insert ON " + table.FullName + " FOR INSERT AS");
                output.AppL("INSERT INTO Audit." + table.FullName + " (AuditOP, " + fields + ")");
                output.AppL("SELECT 'I', " + fields);
                output.AppL("FROM INSERTED");
                output.AppL("SQL_STATEMENT_SEPARATOR\r\n");

                output.AppL("DROP TRIGGER IF EXISTS " + table.FullName + "_Update");
                output.AppL("SQL_STATEMENT_SEPARATOR");
                // The update trigger reads INSERTED, which holds the new values, so each audit row
                // records the state after the change. No delete trigger is generated, so deletions
                // leave no audit row.
                output.AppL("CREATE TRIGGER " + table.FullName + "_Update ON " + table.FullName + " FOR UPDATE AS");
                output.AppL("INSERT INTO Audit." + table.FullName + " (AuditOP, " + fields + ")");
                output.AppL("SELECT 'U', " + fields);
                output.AppL("FROM INSERTED");
                output.AppL("SQL_STATEMENT_SEPARATOR\n");
            }
            return output.ToString();
        }

        /// <summary>
        /// For each Searchable column, emits four triggers that keep dbo.FreeTextSearch in step
        /// with the table: insert, update, delete and status change. Rows are keyed by SubjectID =
        /// the row's ID, SubjectClass = table.Name rather than FullName, and ColumnName. The table
        /// must have an ID column and, for the status trigger, a [Status] column.
        /// InitializeDatabase does not include this output; GenerateTriggers does.
        /// </summary>
        public string GenerateFreeTextTriggers(IEnumerable<Datamodel.Table> tables)
        {
            var output = new StringBuilder();
            foreach (var table in tables)
            {
                foreach (var column in table.Columns.Where(c => c.Searchable))
                {
                    // The leading space is required: the "CREATE TRIGGER" and "IF EXISTS"
                    // concatenations below add none of their own. For example, table Core_Item and
                    // column Title produce CREATE TRIGGER Core_Item_Column_Title_FreeText_Insert.
                    var triggerName = " " + table.FullName + "_Column_" + column.Name + "_FreeText_";
                    output.AppL("DROP TRIGGER IF EXISTS " + triggerName + "Insert;");
                    output.AppL("SQL_STATEMENT_SEPARATOR\n");

                    // Stored content gets the same two-byte prefix here and in the update trigger,
                    // so the rows stay comparable. Every inserted row is written, except those
                    // whose column is NULL.
                    output.AppL("CREATE TRIGGER" + triggerName + "Insert ON " + table.FullName + " AFTER INSERT AS");
                    output.AppL("INSERT INTO [dbo].[FreeTextSearch] (SubjectID, SubjectClass, ColumnName, Content)");
                    output.AppL("SELECT I.ID, '" + table.Name + "', '" + column.Name + "', 0xFFFE + CONVERT(VARBINARY(MAX), I." + column.Name + ")");
                    output.AppL("FROM INSERTED I WHERE I." + column.Name + " IS NOT NULL;");
                    output.AppL("SQL_STATEMENT_SEPARATOR\n");

                    output.AppL("DROP TRIGGER IF EXISTS" + triggerName + "Update");
                    output.AppL("SQL_STATEMENT_SEPARATOR\n");

                    output.AppL("CREATE TRIGGER" + triggerName + "Update ON " + table.FullName + " AFTER UPDATE AS");

                    // A non-NULL value overwrites the row for this one column, or adds it when the
                    // row had none. A NULL value removes the search rows for the whole subject,
                    // across every column of that class.
                    output.AppL("UPDATE F SET Content = 0xFFFE + CONVERT(VARBINARY(MAX), I." + column.Name + ")");
                    output.AppL("FROM [dbo].[FreeTextSearch] F JOIN INSERTED I ON F.SubjectID = I.ID");
                    output.AppL("WHERE F.SubjectClass = '" + table.Name + "' AND F.ColumnName = '" + column.Name + "' AND I." + column.Name + " IS NOT NULL;");

                    // The UPDATE above runs first, and this INSERT's NOT EXISTS covers only
                    // subjects without a row for this column, so the trigger leaves at most one
                    // row per subject, class and column.
                    output.AppL("INSERT INTO [dbo].[FreeTextSearch] (SubjectID, SubjectClass, ColumnName, Content)");
                    output.AppL("SELECT I.ID, '" + table.Name + "', '" + column.Name + "', 0xFFFE + CONVERT(VARBINARY(MAX), I." + column.Name + ")");
                    output.AppL("FROM INSERTED I WHERE I." + column.Name + " IS NOT NULL AND NOT EXISTS (SELECT * FROM [dbo].[FreeTextSearch] F");
                    output.AppL("WHERE F.SubjectID = I.ID AND F.SubjectClass = '" + table.Name + "' AND F.ColumnName = '" + column.Name + "');");

                    output.AppL("DELETE F FROM [dbo].[FreeTextSearch] F JOIN INSERTED I ON F.SubjectID = I.ID");
                    output.AppL("WHERE F.SubjectClass = '" + table.Name + "' AND I." + column.Name + " IS NULL;");
                    output.AppL("SQL_STATEMENT_SEPARATOR\n");

                    output.AppL("DROP TRIGGER IF EXISTS" + triggerName + "Delete");
                    output.AppL("SQL_STATEMENT_SEPARATOR\n");
                    output.AppL("CREATE TRIGGER" + triggerName + "Delete ON " + table.FullName + " AFTER DELETE AS");
                    // Removes every search row for the deleted subject's class, not just this
                    // column's. With several searchable columns, each gets an identical Delete
                    // trigger, and the later ones find nothing left to remove.
                    output.AppL("DELETE F FROM [dbo].[FreeTextSearch] F JOIN DELETED D ON F.SubjectID = D.ID");
                    output.AppL("WHERE F.SubjectClass = '" + table.Name + "'");
                    output.AppL("SQL_STATEMENT_SEPARATOR\n");

                    output.AppL("DROP TRIGGER IF EXISTS" + triggerName + "StatusChange");
                    output.AppL("SQL_STATEMENT_SEPARATOR\n");
                    // Fires on every update and removes all of the subject's search rows when the
                    // new Status is in the listed set. Each searchable column of a table gets its
                    // own copy of this trigger.
                    output.AppL("CREATE TRIGGER" + triggerName + "StatusChange ON " + table.FullName + " AFTER UPDATE AS");
                    output.AppL("DELETE F FROM [dbo].[FreeTextSearch] F JOIN INSERTED I ON F.SubjectID = I.ID");
                    output.AppL("WHERE F.SubjectClass = '" + table.Name + "'");
                    output.AppL("AND I.[Status] IN ('Deleted', 'Discarded', 'Canceled', 'Blocked', 'Failed', 'Creating')");
                    output.AppL("SQL_STATEMENT_SEPARATOR\n");
                }
            }
            return output.ToString();
        }

        /// <summary>
        /// Writes one sequence upsert per table whose ID is a generated sequence, built from the
        /// table's SequenceID, IDPrefix and IDMinDigits.
        /// </summary>
        public override string UpsertSequences(IEnumerable<Datamodel.Table> tables)
        {
            var output = new StringBuilder();
            foreach (var table in tables.Where(x => x.IDIsGeneratedSequence))
            {
                // Type is not set here, so whatever default Sequence.Type holds is written.
                output.AppL(UpsertSequence(new Sequence {ID = table.SequenceID, Prefix = table.IDPrefix, MinDigits = table.IDMinDigits}));
            }
            return output.ToString();
        }

        /// <summary>
        /// An existing ID gets only its prefix, minDigits and type updated; NextValue is untouched,
        /// so rerunning does not reset a counter. A new ID starts at NextValue 1. Text values are
        /// wrapped in quotes as given, and MinDigits is written unquoted. For example, ID INV,
        /// prefix INV- and MinDigits 5 insert ('INV', 'INV-', 1, 5, ...).
        /// </summary>
        public override string UpsertSequence(Sequence sequence)
        {
            return string.Format(@"IF EXISTS (SELECT * FROM Core_Sequence WHERE ID = '{0}')
BEGIN
   UPDATE Core_Sequence SET prefix = '{1}', minDigits = {2}, type = '{3}' WHERE ID = '{4}'
END 
ELSE
BEGIN
   INSERT INTO Core_Sequence (ID, Prefix, NextValue, MinDigits, Type) VALUES ('{5}', '{6}', 1, {7}, '{8}') 
END
SQL_STATEMENT_SEPARATOR
", sequence.ID, sequence.Prefix, sequence.MinDigits, sequence.Type, sequence.ID, sequence.ID, sequence.Prefix, sequence.MinDigits, sequence.Type);
        }

        /// <summary>
        /// Empties each table under dbo and, for audited tables, its Audit copy as well. TRUNCATE
        /// also resets identity seeds, so new rows number from the seed again.
        /// </summary>
        public override string TruncateTables(IEnumerable<Datamodel.Table> tables)
        {
            var output = new StringBuilder();
            foreach (var table in tables)
            {
                output.AppL("TRUNCATE TABLE dbo.{0}", table.FullName);
                if (table.DoAudit)
                {
                    output.AppL("TRUNCATE TABLE Audit.{0}", table.FullName);
                }
            }

            return output.ToString();
        }
        
        /// <summary>
        /// Drops and recreates each view, with SqlView appended verbatim after AS.
        /// </summary>
        public override string GenerateViews(List<Datamodel.View> views)
        {
            var output = new StringBuilder();
            foreach (var view in views)
            {
                output.AppL("DROP VIEW IF EXISTS " + view.FullName);
                output.AppL("SQL_STATEMENT_SEPARATOR");
                output.AppL("CREATE VIEW " + view.FullName + " AS " + view.SqlView);
                output.AppL("SQL_STATEMENT_SEPARATOR");
                
                // Dont export that SQL view in the model
                view.SqlView = null;
            }
            
            return output.ToString();
        }

        /// <summary>
        /// Builds the full script for an empty database. Each section is headed by a SQL comment
        /// line, and the order matters: triggers need their tables, and seed data needs every
        /// table. Indices are not part of this script.
        /// </summary>
        public override string InitializeDatabase(Datamodel model)
        {
            var output = new StringBuilder();

            output.AppendLine("-- #############################");
            output.AppendLine("-- CREATE ASP.NET USER MANAGEMENT TABLES");
            output.AppendLine(GenerateUserTables());

            output.AppendLine("-- #############################");
            output.AppendLine("-- CREATE TABLES");
            output.AppendLine(GenerateTables(model.Tables));

            output.AppendLine("-- #############################");
            output.AppendLine("-- CREATE AUDIT TABLES");
            output.AppendLine(GenerateAuditTables(model.Tables));

            output.AppendLine("-- #############################");
            output.AppendLine("-- CREATE AUDIT TRIGGERS");
            output.AppendLine(GenerateAuditTriggers(model.Tables));

            output.AppendLine("-- #############################");
            output.AppendLine("-- CREATE SEQUENCES");
            // The upserts write to Core_Sequence, so they follow the table creation above.
            output.AppendLine(UpsertSequences(model.Tables));

            output.AppendLine("-- #############################");
            output.AppendLine("-- CREATE VIEWS");
            output.AppendLine(GenerateViews(model.Views));

            output.AppendLine("-- #############################");
            output.AppendLine("-- SEED DATA");
            output.AppendLine(InsertSeedData());

            return output.ToString();
        }

        /// <summary>
        /// Fixed script for the ASP.NET identity and OpenIddict tables. It uses plain CREATE TABLE
        /// with no existence checks, so it is meant for a database without them. Each foreign key
        /// is added WITH CHECK and then enabled with CHECK CONSTRAINT in the next batch.
        /// </summary>
        public override string GenerateUserTables()
        {
            return @"
CREATE TABLE AspNetRoleClaims(
	Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ClaimType nvarchar(max) NULL,
	ClaimValue nvarchar(max) NULL,
	RoleId nvarchar(450) NOT NULL
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetRoles(
	Id nvarchar(450) NOT NULL PRIMARY KEY,
	ConcurrencyStamp nvarchar(max) NULL,
	Name nvarchar(256) NULL,
	NormalizedName nvarchar(256) NULL
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetUserClaims(
	Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ClaimType nvarchar(max) NULL,
	ClaimValue nvarchar(max) NULL,
	UserId nvarchar(450) NOT NULL
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetUserLogins(
	LoginProvider nvarchar(450) NOT NULL,
	ProviderKey nvarchar(450) NOT NULL,
	ProviderDisplayName nvarchar(max) NULL,
	UserId nvarchar(450) NOT NULL,
 CONSTRAINT PK_AspNetUserLogins PRIMARY KEY CLUSTERED 
(
	LoginProvider ASC,
	ProviderKey ASC
)
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetUserRoles(
	UserId nvarchar(450) NOT NULL,
	RoleId nvarchar(450) NOT NULL,
 CONSTRAINT PK_AspNetUserRoles PRIMARY KEY CLUSTERED 
(
	UserId ASC,
	RoleId ASC
)
)

SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetUsers(
	Id nvarchar(450) NOT NULL PRIMARY KEY,
	AccessFailedCount int NOT NULL,
	ConcurrencyStamp nvarchar(max) NULL,
	Email nvarchar(256) NULL,
	EmailConfirmed bit NOT NULL,
	LockoutEnabled bit NOT NULL,
	LockoutEnd datetimeoffset(7) NULL,
	NormalizedEmail nvarchar(256) NULL,
	NormalizedUserName nvarchar(256) NULL,
	PasswordHash nvarchar(max) NULL,
	PhoneNumber nvarchar(max) NULL,
	PhoneNumberConfirmed bit NOT NULL,
	SecurityStamp nvarchar(max) NULL,
	TwoFactorEnabled bit NOT NULL,
	UserName nvarchar(256) NULL
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetUserTokens(
	UserId nvarchar(450) NOT NULL,
	LoginProvider nvarchar(450) NOT NULL,
	Name nvarchar(450) NOT NULL,
	Value nvarchar(max) NULL,
 CONSTRAINT PK_AspNetUserTokens PRIMARY KEY CLUSTERED 
(
	UserId ASC,
	LoginProvider ASC,
	Name ASC
)
)
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetRoleClaims  WITH CHECK ADD  CONSTRAINT FK_AspNetRoleClaims_AspNetRoles_RoleId FOREIGN KEY(RoleId)
REFERENCES AspNetRoles (Id)
ON DELETE CASCADE
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetRoleClaims CHECK CONSTRAINT FK_AspNetRoleClaims_AspNetRoles_RoleId
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserClaims  WITH CHECK ADD  CONSTRAINT FK_AspNetUserClaims_AspNetUsers_UserId FOREIGN KEY(UserId)
REFERENCES AspNetUsers (Id)
ON DELETE CASCADE
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserClaims CHECK CONSTRAINT FK_AspNetUserClaims_AspNetUsers_UserId
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserLogins  WITH CHECK ADD  CONSTRAINT FK_AspNetUserLogins_AspNetUsers_UserId FOREIGN KEY(UserId)
REFERENCES AspNetUsers (Id)
ON DELETE CASCADE
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserLogins CHECK CONSTRAINT FK_AspNetUserLogins_AspNetUsers_UserId
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserRoles  WITH CHECK ADD  CONSTRAINT FK_AspNetUserRoles_AspNetRoles_RoleId FOREIGN KEY(RoleId)
REFERENCES AspNetRoles (Id)
ON DELETE CASCADE
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserRoles CHECK CONSTRAINT FK_AspNetUserRoles_AspNetRoles_RoleId
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserRoles  WITH CHECK ADD  CONSTRAINT FK_AspNetUserRoles_AspNetUsers_UserId FOREIGN KEY(UserId)
REFERENCES AspNetUsers (Id)
ON DELETE CASCADE
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserRoles CHECK CONSTRAINT FK_AspNetUserRoles_AspNetUsers_UserId
SQL_STATEMENT_SEPARATOR

CREATE TABLE OpenIddictApplications(
	Id nvarchar(450) NOT NULL,
	ClientId nvarchar(450) NULL,
	ClientSecret nvarchar(max) NULL,
	DisplayName nvarchar(max) NULL,
	LogoutRedirectUri nvarchar(max) NULL,
	RedirectUri nvarchar(max) NULL,
	Type nvarchar(max) NULL,
 CONSTRAINT PK_OpenIddictApplications PRIMARY KEY CLUSTERED 
(
	Id ASC
)
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE OpenIddictAuthorizations(
	Id nvarchar(450) NOT NULL,
	ApplicationId nvarchar(450) NULL,
	Scope nvarchar(max) NULL,
	Subject nvarchar(max) NULL,
    Status nvarchar(max) NULL,
 CONSTRAINT PK_OpenIddictAuthorizations PRIMARY KEY CLUSTERED 
(
	Id ASC
)
)
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictAuthorizations  WITH CHECK ADD  CONSTRAINT FK_OpenIddictAuthorizations_OpenIddictApplications_ApplicationId FOREIGN KEY(ApplicationId)
REFERENCES OpenIddictApplications (Id)
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictAuthorizations CHECK CONSTRAINT FK_OpenIddictAuthorizations_OpenIddictApplications_ApplicationId
SQL_STATEMENT_SEPARATOR

CREATE TABLE OpenIddictScopes(
	Id nvarchar(450) NOT NULL,
	Description nvarchar(max) NULL,
 CONSTRAINT PK_OpenIddictScopes PRIMARY KEY CLUSTERED 
(
	Id ASC
)
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE OpenIddictTokens(
	Id nvarchar(450) NOT NULL,
	ApplicationId nvarchar(450) NULL,
	AuthorizationId nvarchar(450) NULL,
	Subject nvarchar(max) NULL,
	Type nvarchar(max) NULL,
    Status nvarchar(max) NULL,
    Hash nvarchar(max) NULL,
    Ciphertext nvarchar(max) NULL,
    Start datetimeoffset(7) NULL,
    [End] datetimeoffset(7) NULL,
 CONSTRAINT PK_OpenIddictTokens PRIMARY KEY CLUSTERED 
(
	Id ASC
)
)
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictTokens  WITH CHECK ADD  CONSTRAINT FK_OpenIddictTokens_OpenIddictApplications_ApplicationId FOREIGN KEY(ApplicationId)
REFERENCES OpenIddictApplications (Id)
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictTokens CHECK CONSTRAINT FK_OpenIddictTokens_OpenIddictApplications_ApplicationId
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictTokens  WITH CHECK ADD  CONSTRAINT FK_OpenIddictTokens_OpenIddictAuthorizations_AuthorizationId FOREIGN KEY(AuthorizationId)
REFERENCES OpenIddictAuthorizations (Id)
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictTokens CHECK CONSTRAINT FK_OpenIddictTokens_OpenIddictAuthorizations_AuthorizationId
SQL_STATEMENT_SEPARATOR
";
        }

        /// <summary>
        /// For each seed record, writes an insert-or-update keyed on ID, or on Name when the record
        /// has a name field, so seeds can be applied again without duplicating rows.
        /// </summary>
        public override string InsertSeedData()
        {
            var output = new StringBuilder();
            
            foreach (var seed in SeedData)
            {
                var tableName = seed.Value<string>("fullTableName");
                // fullTableName is only the target table, so it is removed before Keys is read;
                // otherwise it would become a column. The seed object is changed in place.
                seed.Remove("fullTableName");
                var whereClause = "ID = " + seed.ID;
                if (seed.HasField("name"))
                {
                    // Values are concatenated raw, so seed values must be SQL literals carrying
                    // their own quotes. For example, name 'Admin' gives WHERE Name = 'Admin'.
                    whereClause = "Name = " + seed.Value<string>("name");
                }
                
                // Both lists walk the same Keys in the same order, so columns and values line up.
                // For example, keys Name and Level give INSERT INTO T (Name, Level) VALUES
                // ('Admin', 1) and SET Name = 'Admin', Level = 1.
                var insertSql = "INSERT INTO " + tableName + " (" + string.Join(", ", seed.Keys) + ") VALUES (" + 
                                string.Join(", ", seed.Keys.Select(k => seed[k])) + ")";
                var updateSql = "UPDATE " + tableName + " SET " + 
                                string.Join(", ", seed.Keys.Select(k => k + " = " + seed[k])) + " WHERE " + whereClause;

                output.Append(
                    @"IF NOT EXISTS (SELECT * FROM " + tableName + " WHERE " + whereClause + @")
                            BEGIN
                               " + insertSql + @"
                            END
                            ELSE                            
                            BEGIN
                                " + updateSql + @"
                            END                             
                            SQL_STATEMENT_SEPARATOR");
            }
            return output.ToString();
        }

        /// <summary>
        /// Concatenates audit triggers for DoAudit tables with free-text triggers for Searchable
        /// columns in any table, so a table that is not audited can still get free-text triggers.
        /// </summary>
        public override string GenerateTriggers(IEnumerable<Datamodel.Table> tables)
        {
            // Audit and FreeText triggers
            string triggers = GenerateAuditTriggers(tables);
            triggers += GenerateFreeTextTriggers(tables);
            return triggers;
        }
    }
}
