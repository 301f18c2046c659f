/*
 * Implements the adapter base for SQL Server: reserving blocks of sequence IDs, full-text search
 * with optional decoration per subject class, running scripts split on a separator line, reading
 * the dbo schema into a Datamodel, bulk inserting entities and updating them one statement each.
 * Queries go through the base ExecuteReader and ExecuteNonQuery, which take a flat array where
 * each value follows its name or a FieldParameter descriptor. The base class owns the connection
 * and any open Transaction; bulk inserts join that transaction when one exists and otherwise open
 * their own connection from the stored connection string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Adapters.Handlers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.DataAccess.SqlBuilders;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.Settings;

namespace Oblatec.Core.DataAccess.Adapters
{
    public class SqlServerAdapter : DatabaseAdapterBase
    {
        /// <summary>
        /// Kept because SqlBulkCopy outside a transaction connects with the string rather than the
        /// base connection.
        /// </summary>
        readonly string _connectionString;
        /// <summary>
        /// Each search hit is offered to every handler here in order; the constructor registers a
        /// NoteHandler that queries back through this adapter.
        /// </summary>
        private readonly List<IFreeTextHandler> freeTextHandlers = new List<IFreeTextHandler>();

        /// <summary>
        /// The base receives its own SqlConnection built from the same connection string, plus a
        /// SqlServerBuilder sharing the current-user accessor and model.
        /// </summary>
        public SqlServerAdapter(OblatecSettings settings, Datamodel model, ICurrentUserAccessor currentUserAccessor) : base(new SqlConnection(settings.ConnectionString), model,
            new SqlServerBuilder(currentUserAccessor, model))
        {
            _connectionString = settings.ConnectionString;
            freeTextHandlers.Add(new NoteHandler(this));
        }

        /// <summary>
        /// Reserves a block of values per sequence in one batch: each UPDATE advances NextValue by
        /// the requested count and outputs the new value. Example: NextValue 10 and Count 5 become
        /// 15, so FirstValue is 15 - 5 = 10 and the block is 10 to 14. A sequence ID with no row
        /// yields no result, and requests must have distinct SequenceIDs because Single throws when
        /// two match.
        /// </summary>
        public override List<CreatedIDs> CreateIDs(List<CreatedIDs> requests)
        {
            var results = new List<CreatedIDs>();

            var sql = new StringBuilder();
            // Collects the OUTPUT row of every UPDATE so one final SELECT returns them all.
            sql.AppendLine($"DECLARE @sequences TABLE ( ID VARCHAR(30), NextValue INT, MinDigits INT, Prefix VARCHAR(30) );");
            var pars = new List<object>();
            for (var i = 0; i < requests.Count; i++)
            {
                var request = requests[i];
                sql.AppendLine($"UPDATE Core_Sequence SET NextValue = NextValue + @count{i} OUTPUT INSERTED.ID, INSERTED.NextValue, INSERTED.MinDigits, INSERTED.Prefix INTO @sequences WHERE ID = @seq{i};");
                // Suffixing names with the loop index keeps parameter names unique when several
                // sequences are requested.
                pars.Add("@count" + i);
                pars.Add(request.Count);
                pars.Add("@seq" + i);
                pars.Add(request.SequenceID);
            }
            sql.AppendLine($"SELECT ID, NextValue, MinDigits, Prefix FROM @sequences;");
            using (var reader = ExecuteReader(sql.ToString(), pars.ToArray()))
            {
                while (reader.Read())
                {
                    var request = requests.Single(r => r.SequenceID == reader.GetString(0));

                    results.Add(new CreatedIDs { SequenceID = reader.GetString(0), FirstValue = reader.GetInt32(1) - request.Count, MinDigits = reader.GetInt32(2), Prefix = reader.GetString(3), Count = request.Count });
                }
            }
            return results;
        }

        /// <summary>
        /// Returns raw hits with no URL or heading; FREETEXT needs a full-text index on the Content
        /// column. The ID is read as Int64 and Content is converted to NVARCHAR(MAX) so it reads
        /// back as a string.
        /// </summary>
        public override List<FreeTextResultModel> FreeTextSearchQuery(string searchTerm)
        {
            var results = new List<FreeTextResultModel>();
            var parameters = new List<object>();
            var sText = "SELECT ID, CONVERT(NVARCHAR(MAX), [Content]) AS [Content], SubjectClass, SubjectID FROM [dbo].[FreeTextSearch] WHERE FREETEXT( [Content], @searchTerm );";
            parameters.Add("@searchTerm");
            parameters.Add(searchTerm);
            using (var reader = ExecuteReader(sText, parameters.ToArray()))
            {
                while (reader.Read())
                {
                    results.Add(new FreeTextResultModel(reader.GetInt64(0), reader["SubjectClass"].ToString(), reader["SubjectID"].ToString(), reader["Content"].ToString()));
                }
            }
            return results;
        }

        /// <summary>
        /// Runs the plain search, then lets every matching handler rewrite each hit in place; a
        /// Note hit costs one extra query through NoteHandler.
        /// </summary>
        public override List<FreeTextResultModel> DecoratedFreeTextSearchQuery(string searchTerm)
        {
            var results = FreeTextSearchQuery(searchTerm);
            foreach (var r in results)
            {
                foreach (var freeTextHandler in freeTextHandlers)
                {
                    var handlable = freeTextHandler.CanHandle(r);
                    if (handlable)
                    {
                        freeTextHandler.Handle(r);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Splits the script on lines that, once trimmed, equal SQL_STATEMENT_SEPARATOR, and runs
        /// each chunk separately with the same full parameter array. Example: "A", separator, "B"
        /// runs "A" and then "B". Lines are trimmed, so indentation is not kept.
        /// </summary>
        public override void ExecuteMultiStatementSql(string sql, params object[] parameters)
        {
            var stmt = new StringBuilder();
            foreach (var l in sql.Split('\n').Select(l => l.Trim()))
            {
                if (l == "SQL_STATEMENT_SEPARATOR" && !string.IsNullOrWhiteSpace(stmt.ToString()))
                {
                    ExecuteNonQuery(stmt.ToString(), parameters);
                    stmt = new StringBuilder();
                    continue;
                }
                stmt.AppendLine(l);
            }
            // Runs whatever follows the last separator, or the whole script if it had none.
            if (!string.IsNullOrWhiteSpace(stmt.ToString()))
                ExecuteNonQuery(stmt.ToString(), parameters);
        }

        public override Datamodel LoadDatabaseTables()
        {
            return LoadDatabase();
        }

        private Datamodel LoadDatabase()
        {
            var model = new Datamodel();

            // Returns one row per column of every dbo table and view, ordered by table and column
            // position, so columns are added in definition order. The LEFT JOINs keep tables
            // without a primary key; for them, and for columns outside the key, the CASE yields
            // 'NO'.
            using (var reader = ExecuteReader(@"
SELECT c.table_name,
       c.column_name,
       c.data_type,
       c.character_maximum_length,
       t.table_type,
       c.is_nullable,
       CASE WHEN tc.CONSTRAINT_TYPE = 'PRIMARY KEY' AND kcu.COLUMN_NAME = c.COLUMN_NAME THEN 'YES' ELSE 'NO' END AS PRIMARY_KEY
  FROM information_schema.columns AS c
       JOIN information_schema.tables AS t
            ON t.table_schema = c.table_schema AND t.table_name = c.table_name
       LEFT JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS as TC
            ON tc.TABLE_SCHEMA = c.TABLE_SCHEMA AND tc.TABLE_NAME = c.TABLE_NAME AND tc.CONSTRAINT_TYPE = 'PRIMARY KEY'
       LEFT JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE as KCU
            ON kcu.CONSTRAINT_NAME = tc.CONSTRAINT_NAME AND kcu.COLUMN_NAME = c.COLUMN_NAME
 WHERE t.table_type IN ( 'BASE TABLE', 'VIEW' )
       AND t.table_schema = 'dbo'
ORDER BY c.table_name, c.ordinal_position"))
            {
                while (reader.Read())
                {
                    // Ordinal 4 is table_type, either 'BASE TABLE' or 'VIEW' because of the WHERE
                    // filter.
                    if (reader.GetString(4) == "VIEW")
                        AddViewColumn(model, reader);
                    else
                        AddTableColumn(model, reader);
                }
            }

            LoadSequences(model);

            return model;
        }

        public override List<Datamodel.View> LoadDatabaseViews()
        {
            // Runs the whole schema load, sequences included, and keeps only the views.
            return LoadDatabase().Views;
        }

        /// <summary>
        /// Writes entities with one SqlBulkCopy per table. Inside an open Transaction the copy
        /// joins it on the shared connection; otherwise it opens its own connection and commits
        /// independently. CheckConstraints and FireTriggers make the load honour constraints and
        /// triggers, which bulk copy skips by default.
        /// </summary>
        public override void InsertEntities(List<DynamicEntity> entities)
        {
            var groups = entities.GroupBy(e => e.Table);

            foreach(var group in groups)
            {
                var table = group.Key;

                var dt = new DataTable();
                dt.CaseSensitive = false;
                SqlBulkCopy sbc = null;

                if (Transaction != null)
                    sbc = new SqlBulkCopy((Microsoft.Data.SqlClient.SqlConnection)Connection, SqlBulkCopyOptions.CheckConstraints | SqlBulkCopyOptions.FireTriggers, (Microsoft.Data.SqlClient.SqlTransaction)Transaction);
                else
                    sbc = new SqlBulkCopy(_connectionString, SqlBulkCopyOptions.CheckConstraints | SqlBulkCopyOptions.FireTriggers);

                // Timeout in seconds for each table's write.
                sbc.BulkCopyTimeout = 120;
                sbc.DestinationTableName = $"dbo.{table.FullName}";

                // DataTable columns use model names and are mapped to database names, so both
                // sides line up by position and name.
                foreach (var column in table.Columns)
                {
                    dt.Columns.Add(column.Name, column.Database.DataTableType);
                           
                    sbc.ColumnMappings.Add(column.Name, column.Database.DBName);
                }

                foreach(var entity in group)
                {
                    // Values are produced in table.Columns order to match the DataTable's columns;
                    // fields the entity lacks are given as null.
                    var r = table.Columns.Select(c => entity.HasField(c.Name) ? entity.Value(c.Name) : null);
                    dt.Rows.Add(r.ToArray());
                }
                    sbc.WriteToServer(dt);
                    sbc.Close();
            }
        }

        public override void UpdateEntities(List<DynamicEntity> entities, bool updateVersion = true)
        {
            foreach (var entity in entities)
            {
                var parameters = new List<object>();
                var fields = entity.Keys
                    .Select(f => f.ToLowerInvariant())
                    .Where(f => f != "version" && f != "eclass" && f != "id")
                    .Where(f => entity.Table.HasColumn(f));

                foreach (var field in fields)
                {
                    var column = entity.Table.FindColumn(field);

                    parameters.Add(new QueryDefinition.FieldParameter { Name = "@" + field, DbType = column.Database.DbType });
                    if (entity.Table.FindColumn(field).Database.Type == "JSON")
                        parameters.Add(entity.Value(field)?.ToString());
                    else
                        parameters.Add(entity.Value(field));
                }
                parameters.Add(new QueryDefinition.FieldParameter { Name = "@id", DbType = entity.Table.FindColumn("id").Database.DbType });
                parameters.Add(entity.Value("id"));

                var sqlString = $"UPDATE {entity.Table.FullName} SET " + string.Join(",", fields.Select(f => $"{f} = @{f}"));
                // Only updateable tables are bumped, and only when the caller asks; otherwise
                // Version stays unchanged in both the row and the entity.
                if (updateVersion && entity.Table.IsUpdateable)
                {
                    // The chained assignment sets the column and the variable in one step, so the
                    // SELECT returns the version after the increment.
                    sqlString += ", @Version = Version = Version + 1 WHERE id = @id; SELECT @Version";
                    using (var reader = ExecuteReader("DECLARE @Version INT;" + sqlString, parameters.ToArray()))
                    {
                        while (reader.Read())
                        {
                            entity["Version"] = reader.GetInt32(0);
                        }
                    }
                }
                else
                {
                    ExecuteNonQuery(sqlString + " WHERE id = @id", parameters.ToArray());
                }
            }
        }

        /// <summary>
        /// Only tables named group_name are modelled; names without an underscore are skipped. The
        /// split is at the first underscore, so "WFM_Step_Log" gives group "WFM" and name
        /// "Step_Log".
        /// </summary>
        private void AddTableColumn(Datamodel model, IDataReader reader)
        {
            var fullName = reader.GetString(0);
            if (!fullName.Contains('_')) return;

            var group = fullName.Substring(0, fullName.IndexOf('_'));
            var tableName = fullName.Substring(fullName.IndexOf('_') + 1);

            if (!model.Tables.Any(t => t.FullName == fullName))
                model.Tables.Add(new Datamodel.Table(tableName) { Name = tableName, Group = group });

            // Cannot miss, since the table was added just above if it was absent.
            var table = model.Tables.Single(t => t.FullName == fullName);

            var column = GetColumn(reader);
            column.Table = table;
            table.Columns.Add(column);            
        }

        /// <summary>
        /// View names must match OBLATEC_VIEW_NAME_PATTERN, whose first and second groups give the
        /// group and view name; views are keyed on both together.
        /// </summary>
        private void AddViewColumn(Datamodel model, IDataReader reader)
        {
            var fullName = reader.GetString(0);
            var match = OBLATEC_VIEW_NAME_PATTERN.Match(fullName);
            if (!match.Success) return;
            var group = match.Groups[1].Value;
            var viewName = match.Groups[2].Value;

            if (!model.Views.Any(t => t.Name == viewName && t.Group == group))
            {
                model.Views.Add(new Datamodel.View() { Name = viewName, Group = group });
            }

            var view = model.Views.Single(t => t.Name == viewName && t.Group == group);

            view.Columns.Add(GetColumn(reader));
        }

        /// <summary>
        /// Reads the schema row's columns by ordinal: 1 name, 2 type, 3 maximum length, 5
        /// nullability, 6 the PRIMARY_KEY flag.
        /// </summary>
        private Datamodel.Column GetColumn(IDataReader reader)
        {
            var column = new Datamodel.Column() { Name = reader.GetString(1) };

            // Maximum length is NULL for non-character types, -1 for (max) types and otherwise the
            // length: nvarchar(max) gives "MAX", varchar(30) gives "30".
            column.Database.Size = reader.IsDBNull(3) ? null : reader.GetInt32(3) == -1 ? "MAX" : reader.GetInt32(3).ToString();
            column.Database.AllowNull = reader.GetString(5) == "YES";
            column.Database.IsPrimaryKey = !reader.IsDBNull(6) && reader.GetString(6) == "YES";
            // The type name is upper-cased before mapping, so casing in the catalog does not
            // matter.
            column.Database.SetSqlServerType(reader.GetString(2).ToUpperInvariant());

            return column;
        }
    }
}
