/*
 * Builds SQLite SQL as text from the data model: tables, audit tables and triggers, unique
 * indexes, views, sequence rows and seed rows, plus scripts that upgrade an existing schema.
 * InitializeDatabase chains the generators into one setup script. The upgrade methods rebuild a
 * table through AlterColumn, which reuses GenerateTables, GenerateAuditTables and
 * GenerateAuditTriggers, since SQLite cannot alter a column in place. The generators share one
 * naming rule: the audit copy of a table is "_Audit_" plus its full name. Nothing is executed
 * here; every method only returns SQL text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Utils;
using Oblatec.Core.Settings;

namespace Oblatec.Core.DataAccess.Model.CodeGen
{
    public class DatamodelCodegenSqlite : DatamodelCodegenBase
    {
        private readonly OblatecSettings _oblatecSettings;

        public DatamodelCodegenSqlite(OblatecSettings oblatecSettings) 
        {
            _oblatecSettings = oblatecSettings;
        }

        /// <summary>
        /// Emits one DELETE per table in the order given, plus a second DELETE for the audit copy
        /// of an audited table, so clearing data also clears its history; the tables themselves are
        /// kept.
        /// </summary>
        private string TruncateStatements(IEnumerable<Table> tables)
        {
            var sql = new StringBuilder();

            foreach (var table in tables)
            {
                sql.AppendLine($@"DELETE FROM {table.FullName};");

                if (table.DoAudit)
                    sql.AppendLine($@"DELETE FROM _Audit_{table.FullName};");
            }

            return sql.ToString();
        }

        /// <summary>
        /// The script is fixed, not built from the model. IF NOT EXISTS on each table lets it run
        /// again on a database that already holds them. Claims, logins and role links go with their
        /// user or role through ON DELETE CASCADE.
        /// </summary>
        public override string GenerateUserTables()
        {
            return @"--
-- AspNet tables
--
CREATE TABLE IF NOT EXISTS AspNetRoles(
	Id nvarchar(450) NOT NULL PRIMARY KEY,
	ConcurrencyStamp nvarchar NULL,
	Name nvarchar(256) NULL,
	NormalizedName nvarchar(256) NULL
);

CREATE TABLE IF NOT EXISTS AspNetUsers(
	Id nvarchar(450) NOT NULL PRIMARY KEY,
	AccessFailedCount int NOT NULL,
	ConcurrencyStamp nvarchar NULL,
	Email nvarchar(256) NULL,
	EmailConfirmed bit NOT NULL,
	LockoutEnabled bit NOT NULL,
	LockoutEnd datetimeoffset(7) NULL,
	NormalizedEmail nvarchar(256) NULL,
	NormalizedUserName nvarchar(256) NULL,
	PasswordHash nvarchar NULL,
	PhoneNumber nvarchar NULL,
	PhoneNumberConfirmed bit NOT NULL,
	SecurityStamp nvarchar NULL,
	TwoFactorEnabled bit NOT NULL,
	UserName nvarchar(256) NULL
);

CREATE TABLE IF NOT EXISTS AspNetUserTokens(
	UserId nvarchar(450) NOT NULL,
	LoginProvider nvarchar(450) NOT NULL,
	Name nvarchar(450) NOT NULL,
	Value nvarchar NULL,
    PRIMARY KEY (UserId, LoginProvider, Name)
);

CREATE TABLE IF NOT EXISTS AspNetRoleClaims(
	Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
	ClaimType nvarchar NULL,
	ClaimValue nvarchar NULL,
	RoleId nvarchar(450) NOT NULL,
    FOREIGN KEY (RoleId) REFERENCES AspNetRoles (Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS AspNetUserClaims(
	Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
	ClaimType nvarchar NULL,
	ClaimValue nvarchar NULL,
	UserId nvarchar(450) NOT NULL,
    FOREIGN KEY (UserId) REFERENCES AspNetUsers (Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS AspNetUserLogins(
	LoginProvider nvarchar(450) NOT NULL,
	ProviderKey nvarchar(450) NOT NULL,
	ProviderDisplayName nvarchar NULL,
	UserId nvarchar(450) NOT NULL,
    PRIMARY KEY (UserId, LoginProvider, ProviderKey),
    FOREIGN KEY (UserId) REFERENCES AspNetUsers (Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS AspNetUserRoles(
	UserId nvarchar(450) NOT NULL,
	RoleId nvarchar(450) NOT NULL,
    PRIMARY KEY (UserId, RoleId),
    FOREIGN KEY (RoleId) REFERENCES AspNetRoles (Id) ON DELETE CASCADE,
    FOREIGN KEY (UserId) REFERENCES AspNetUsers (Id) ON DELETE CASCADE
);
";
        }

        /// <summary>
        /// Each table becomes one CREATE TABLE IF NOT EXISTS, so a table that already exists is
        /// left untouched; changing its columns needs the rebuild in AlterColumn.
        /// </summary>
        public override string GenerateTables(IEnumerable<Table> tables)
        {
            var sql = new StringBuilder();

            foreach (var table in tables)
            {
                sql.AppendLine($"CREATE TABLE IF NOT EXISTS {table.FullName}(");

                // Example: a primary key Id of type INTEGER, not nullable and without default,
                // gives "  Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT " with a trailing space.
                // A nullable Code TEXT with default 'A' gives "  Code TEXT DEFAULT 'A'".
                // AUTOINCREMENT is added only when the type is exactly "INTEGER", because SQLite
                // allows it only on an INTEGER PRIMARY KEY.
                var columns = table.Columns.Select(column =>
                    $"  {column.Name} {column.Database.SqliteType}{(column.Database.AllowNull ? "" : " NOT NULL")}" +
                       $"{(column.Database.IsPrimaryKey ? " PRIMARY KEY" + (column.Database.SqliteType == "INTEGER" ? " AUTOINCREMENT" : "") : "")}" +
                       $"{(column.DefaultValue != null ? " DEFAULT " + column.DefaultValue : " ")}");

                // Joining the column definitions, rather than appending each with a comma, keeps a
                // comma off the last one.
                sql.AppendLine(string.Join(",\r\n", columns));

                sql.AppendLine(");\r\n");
            }

            return sql.ToString();
        }

        /// <summary>
        /// The audit copy has its own AuditID key and a one-letter AuditOp. Every model column
        /// follows with only its type: no NOT NULL, key, unique or default. Many audit rows can
        /// therefore share one ID, and any field can be NULL.
        /// </summary>
        public override string GenerateAuditTables(IEnumerable<Table> tables)
        {
            var sql = new StringBuilder();

            foreach (var table in tables.Where(t => t.DoAudit))
            {
                sql.AppendLine($"CREATE TABLE IF NOT EXISTS _Audit_{table.FullName}(");
                sql.AppendLine($"  AuditID INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,");
                sql.AppendLine($"  AuditOp CHAR(1) NOT NULL,");

                var columns = table.Columns.Select(column => $"  {column.Name} {column.Database.SqliteType}");

                sql.AppendLine(string.Join(",\r\n", columns));

                sql.AppendLine(");\r\n");
            }

            return sql.ToString();
        }

        /// <summary>
        /// For each audited table, emits an insert trigger and an update trigger that copy the new
        /// row into the audit table, tagged 'I' or 'U'.
        /// </summary>
        public override string GenerateAuditTriggers(IEnumerable<Table> tables)
        {
            var sql = new StringBuilder();

            foreach (var table in tables.Where(t => t.DoAudit))
            {
                // Only non-read-only columns are written by the triggers; the update trigger
                // records the new values, as the insert trigger does. Existing triggers are
                // replaced, so columns added since are audited too.
                var columns = table.Columns.Where(c => !c.ReadOnly);

                sql.AppendLine($"DROP TRIGGER IF EXISTS {table.FullName}_Insert;");
                sql.AppendLine($"CREATE TRIGGER {table.FullName}_Insert AFTER INSERT ON {table.FullName} BEGIN");
                // Example: with writable columns ID and Name, this gives "INSERT INTO _Audit_T
                // (AuditOP, ID, Name)" and "VALUES ('I', new.ID, new.Name);". Read-only columns
                // are left out, so their audit fields stay NULL.
                sql.AppendLine($"INSERT INTO _Audit_{table.FullName} (AuditOP, {string.Join(", ", columns.Select(c => c.Name))})");
                sql.AppendLine($"VALUES ('I', {string.Join(", ", columns.Select(c => "new." + c.Name))});");
                sql.AppendLine("END;");

                sql.AppendLine($"DROP TRIGGER IF EXISTS {table.FullName}_Update;");
                sql.AppendLine($"CREATE TRIGGER {table.FullName}_Update AFTER UPDATE ON {table.FullName} BEGIN");
                sql.AppendLine($"INSERT INTO _Audit_{table.FullName} (AuditOP, {string.Join(", ", columns.Select(c => c.Name))})");
                sql.AppendLine($"VALUES ('U', {string.Join(", ", columns.Select(c => "new." + c.Name))});");
                sql.AppendLine("END;");
            }

            return sql.ToString();
        }

        /// <summary>
        /// For each column, a unique column gets a unique index named
        /// UQ_&lt;column&gt;__&lt;table&gt;, e.g. UQ_Email__Users, and any other column has that
        /// name dropped. A column that loses its Unique flag therefore loses its index on the next
        /// run.
        /// </summary>
        public override string GenerateIndices(IEnumerable<Table> tables)
        {
            var sql = new StringBuilder();

            foreach (var table in tables)
            {
                foreach (var column in table.Columns)
                {
                    var name = "UQ_" + column.Name + "__" + table.FullName;
                    if (column.Database.Unique)
                    {
                        sql.AppendLine($"CREATE UNIQUE INDEX IF NOT EXISTS {name} ON {table.FullName} ( {column.Name} )");
                        // These statements end with a SQL_STATEMENT_SEPARATOR line instead of a
                        // semicolon, unlike the other generators here.
                        sql.AppendLine("SQL_STATEMENT_SEPARATOR\r\n");
                    }
                    else
                    {
                        sql.AppendLine($"DROP INDEX IF EXISTS {name}");
                        sql.AppendLine("SQL_STATEMENT_SEPARATOR\r\n");
                    }
                }
            }

            return sql.ToString();
        }

        public override string GenerateViews(List<View> views)
        {
            var sql = new StringBuilder();

            foreach (var view in views)
            {
                // Rewrites the view text into SQLite form. For example, "SELECT dbo.Items.Name +
                // '-' + Audit.Items.Code" becomes "SELECT Items.Name || '-' || _Audit_Items.Code",
                // and json_value calls become json_extract. Splitting on '\n' keeps the original
                // line breaks, and each piece is appended in turn.
                var lines = view.SqlView
                                .Replace("Audit.", "_Audit_")
                                .Replace("dbo.", "")
                                .Replace("+", "||")
                                .Replace("json_value", "json_extract")
                                .Split('\n');

                // The view is dropped and created again, so a changed body replaces the old one.
                sql.AppL("DROP VIEW IF EXISTS " +view.FullName + ";");
                sql.AppL("CREATE VIEW " + view.FullName + " AS");
                foreach (var line in lines)
                    sql.AppL(line);
                sql.AppL(";");

                // The view's SQL text is cleared once written, so the model object no longer
                // carries it after this call.
                view.SqlView = null;
            }

            return sql.ToString();
        }

        /// <summary>
        /// Adds each missing column in its own transaction, together with its audit column when the
        /// table is audited. A second pass then rebuilds the tables whose new column is NOT NULL
        /// without a model default.
        /// </summary>
        public override string GenerateMissingColumns(DatamodelDifferences differences)
        {
            var sql = new StringBuilder();

            foreach (var missingColumn in differences.MissingColumns)
            {
                sql.AppendLine("BEGIN TRANSACTION;");

                sql.Append($"ALTER TABLE {missingColumn.Table.FullName} ADD COLUMN {missingColumn.Name} {missingColumn.Database.SqliteType} {missingColumn.Database.AllowNullString} ");

                // SQLite rejects ADD COLUMN of a NOT NULL column without a default, so the upgrade
                // default is used for existing rows and the table is then rebuilt through
                // AlterColumn, once all missing columns are added.
                if (string.IsNullOrEmpty(missingColumn.DefaultValue) && !missingColumn.Database.AllowNull)
                {
                    // Example: a NOT NULL Status INTEGER with no default and an upgrade default of
                    // 0 is added with "DEFAULT 0;", which puts 0 into the existing rows.
                    sql.AppendLine($"DEFAULT {missingColumn.Database.UpgradeDefaultValue};");
                }
                else if (!string.IsNullOrEmpty(missingColumn.DefaultValue))
                {
                    sql.AppendLine($"DEFAULT {missingColumn.DefaultValue};");
                }
                else
                {
                    sql.AppendLine($";");
                }

                if (missingColumn.Table.DoAudit)
                {
                    // The audit column takes only the type, so it is nullable and existing audit
                    // rows get NULL.
                    sql.AppendLine($"ALTER TABLE _Audit_{missingColumn.Table.FullName} ADD COLUMN {missingColumn.Name} {missingColumn.Database.SqliteType};");
                }

                sql.AppendLine("COMMIT;");
            }

            // The filter matches the first branch above, so only columns added with the upgrade
            // default are rebuilt.
            foreach (var missingColumn in differences.MissingColumns.Where(c => string.IsNullOrEmpty(c.DefaultValue) && !c.Database.AllowNull))
            {
                sql.AppendLine("BEGIN TRANSACTION;");
                AlterColumn(sql, missingColumn);
                sql.AppendLine("COMMIT;");
            }

            return sql.ToString();
        }

        /// <summary>
        /// Item1 is the column as it stands in the database, and Item2 is the column as the model
        /// wants it. Each pair becomes one transaction that rebuilds the table and, if it is
        /// audited, its audit table.
        /// </summary>
        public override string GenerateAlterColumns(List<System.Tuple<Column, Column>> differentColumns)
        {
            var sql = new StringBuilder();

            foreach (var columns in differentColumns)
            {
                var currentColumn = columns.Item1;
                var targetColumn = columns.Item2;

                sql.AppendLine(@"BEGIN TRANSACTION;");

                AlterColumn(sql, targetColumn, currentColumn);

                if (targetColumn.Table.DoAudit)
                {
                    // The audit history is kept across the rebuild. The audit table is renamed,
                    // created anew from the model, refilled with AuditID, AuditOP and every model
                    // column, and the copy is dropped.
                    var columnNamesString = string.Join(", ", targetColumn.Table.Columns.Select(x => x.Name));

                    sql.AppendLine($"ALTER TABLE _Audit_{targetColumn.Table.FullName} RENAME TO tmp__Audit_{targetColumn.Table.FullName};");
                    sql.AppendLine(GenerateAuditTables(new List<Table> { targetColumn.Table }));
                    sql.AppendLine($"INSERT INTO _Audit_{targetColumn.Table.FullName}(AuditID, AuditOP, {columnNamesString})" +
                                    $"SELECT AuditID, AuditOP, {columnNamesString} FROM tmp__Audit_{targetColumn.Table.FullName};");
                    sql.AppendLine($"DROP TABLE tmp__Audit_{targetColumn.Table.FullName};");
                }

                sql.AppendLine("COMMIT;");
            }

            return sql.ToString();
        }

        /// <summary>
        /// Rebuilds column.Table to the model's current definition. previousColumn, when given, is
        /// the column as it stands in the database; it only matters when a nullable column becomes
        /// NOT NULL.
        /// </summary>
        private void AlterColumn(StringBuilder sql, Column column, Column previousColumn = null)
        {
            // original keeps the model default so that the temporary swap to the upgrade default
            // below can be undone.
            var original = column.DefaultValue;

            // With an upgrade default and no model default, the first CREATE TABLE and the NULL
            // fill below both use the upgrade default.
            if (!string.IsNullOrEmpty(column.Database.UpgradeDefaultValue) && string.IsNullOrEmpty(original))
            {
                column.DefaultValue = column.Database.UpgradeDefaultValue;
            }

            // SQLite's ALTER TABLE cannot change a column's type, nullability or default, so the
            // table is renamed, recreated from the model, refilled from the copy, and the copy
            // dropped. The legacy rename leaves the views pointing at the table's name, and the
            // triggers, dropped with the copy, are created again at the end.
            sql.AppendLine("PRAGMA legacy_alter_table = ON;");
            sql.AppendLine($"ALTER TABLE {column.Table.FullName} RENAME TO tmp_{column.Table.FullName};");
            sql.AppendLine(GenerateTables(new List<Table> { column.Table }));          
            // Only when a nullable column turns NOT NULL: NULLs in the copy are replaced by the
            // default first, since copying them into the NOT NULL column would fail. Example: with
            // a default of 0, every NULL in tmp_T becomes 0 before the copy.
            if (previousColumn != null && !column.Database.AllowNull && previousColumn.Database.AllowNull)
            {
                sql.AppendLine($"UPDATE tmp_{column.Table.FullName} SET {column.Name} = {column.DefaultValue} WHERE {column.Name} IS NULL;");
            }

            // The column list comes from the target model, so every listed column must already
            // exist in the tmp_ copy; for missing columns that is ensured by the ADD COLUMNs
            // issued before.
            var columnNamesString = string.Join(", ", column.Table.Columns.Select(x => x.Name));

            sql.AppendLine($"INSERT INTO {column.Table.FullName}({columnNamesString})SELECT {columnNamesString} FROM tmp_{column.Table.FullName};");
            sql.AppendLine($"DROP TABLE tmp_{column.Table.FullName};");

            if (!string.IsNullOrEmpty(column.Database.UpgradeDefaultValue) && string.IsNullOrEmpty(original))
            {
                //Needs to be set back to null for creating the tables otherwise we get different default values generated
                column.DefaultValue = null;
                // Repeats the rename, create, copy and drop, this time with no DEFAULT on the
                // column. The final schema then matches what GenerateTables emits for the model,
                // and the column's DefaultValue is back to the empty value it had on entry.
                sql.AppendLine($"ALTER TABLE {column.Table.FullName} RENAME TO tmp_{column.Table.FullName};");
                sql.AppendLine(GenerateTables(new List<Table> { column.Table }));
                sql.AppendLine($"INSERT INTO {column.Table.FullName}({columnNamesString})SELECT {columnNamesString} FROM tmp_{column.Table.FullName};");
                sql.AppendLine($"DROP TABLE tmp_{column.Table.FullName};");
            }
            sql.AppendLine(GenerateAuditTriggers(new List<Table> { column.Table }));
        }

        /// <summary>
        /// Only tables whose ID is a generated sequence get a row in Core_Sequence, keyed by the
        /// table's SequenceID.
        /// </summary>
        public override string UpsertSequences(IEnumerable<Table> tables)
        {
            var sql = new StringBuilder();

            foreach (var table in tables.Where(x => x.IDIsGeneratedSequence))
                sql.AppendLine(UpsertSequence(new Sequence { ID = table.SequenceID, Prefix = table.IDPrefix, MinDigits = table.IDMinDigits }));

            return sql.ToString();
        }


        /// <summary>
        /// INSERT OR REPLACE with the COALESCE subquery keeps the counter. An existing row ('ORD',
        /// 42, ...) becomes ('ORD', 42, new prefix, new MinDigits), while an ID not yet present
        /// starts at 1. The ID and prefix are placed between quotes exactly as given.
        /// </summary>
        public override string UpsertSequence(Sequence sequence)
        {
            return $@"INSERT OR REPLACE INTO Core_Sequence (ID, NextValue, Prefix, MinDigits) 
                      VALUES ('{ sequence.ID }', COALESCE((SELECT NextValue FROM Core_Sequence WHERE ID = '{sequence.ID}'), 1), '{sequence.Prefix}', { sequence.MinDigits });";
        }


        public override string TruncateTables(IEnumerable<Table> tables)
        {
            return TruncateStatements(tables);
        }


        /// <summary>
        /// Builds the full setup script in dependency order: user tables, model tables, audit
        /// tables and their triggers, sequence rows, views, and seed rows last, so every table they
        /// go into already exists.
        /// </summary>
        public override string InitializeDatabase(Datamodel model)
        {
            var sql = new StringBuilder();

            // Write-ahead logging, so that readers and the one writer do not lock each other out.
            sql.AppendLine("PRAGMA journal_mode = WAL;");

            // Generate Tables
            sql.AppendLine(GenerateUserTables());
            sql.AppendLine(GenerateTables(model.Tables));
            sql.AppendLine(GenerateAuditTables(model.Tables));
            sql.AppendLine(GenerateAuditTriggers(model.Tables));
            sql.AppendLine(UpsertSequences(model.Tables));

            // Generate Views
            sql.AppendLine(GenerateViews(model.Views));

            sql.AppendLine(InsertSeedData());

            return sql.ToString();
        }

        /// <summary>
        /// Each seed row becomes an INSERT OR REPLACE, so running the script again replaces the row
        /// with the same key instead of failing or adding a duplicate.
        /// </summary>
        public override string InsertSeedData()
        {
            var sql = new StringBuilder();

            foreach (var seed in SeedData)
            {
                // fullTableName names the target table and is removed from the seed so it is not
                // taken as a column. The remaining keys form the column list, in the same order as
                // the values.
                var fullyQualifiedTableName = seed.Value<string>("fullTableName");
                seed.Remove("fullTableName");

                var where = "ID = " + seed.ID;
                if (seed.HasField("name")) // Use Name field if it exists.  This is because the ID will change depending on the DB, thus breaking the reference.
                {
                    where = "Name = " + seed.Value<string>("name");
                }

                // Values are placed as they are stored in the seed; no quoting is added here.
                var s = $"INSERT OR REPLACE INTO {fullyQualifiedTableName} ({string.Join(", ", seed.Keys)}) VALUES ({string.Join(", ", seed.Keys.Select(k => seed[k]))})";

                sql.AppendLine(s + ";");
            }

            return sql.ToString();
        }

        /// <summary>
        /// For Sqlite, generates the same as Audit triggers
        /// </summary>
        public override string GenerateTriggers(IEnumerable<Table> tables)
        {
            // The audit triggers drop any existing trigger before creating it, so calling this
            // after GenerateAuditTriggers gives the same triggers, not duplicates.
            var sql = GenerateAuditTriggers(tables);

            return sql;
        }
    }
}
