using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.DataAccess.SqlBuilders;
using Oblatec.Core.Settings;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Oblatec.Core.DataAccess.Adapters
{
    public class SqliteAdapter : DatabaseAdapterBase
    {
        public override int MAX_PARAMETERS => 400;

        public SqliteAdapter(OblatecSettings settings, Datamodel model, Common.Interfaces.ICurrentUserAccessor currentUserAccessor) :
            base(new Microsoft.Data.Sqlite.SqliteConnection(settings.ConnectionString), model, new SqliteBuilder(currentUserAccessor, model))
        {
        }

        /// <summary>
        /// Reserves a block of Count values per request by reading NextValue and writing back
        /// NextValue + Count; e.g. NextValue 100 and Count 5 gives FirstValue 100, reserves 100 to
        /// 104 and leaves NextValue at 105. A request whose SequenceID has no row is skipped, so
        /// the result can be shorter than the input.
        /// </summary>
        public override List<CreatedIDs> CreateIDs(List<CreatedIDs> requests)
        {
            List<CreatedIDs> createdIDs = new List<CreatedIDs>();
            foreach (CreatedIDs request in requests)
            {
                var seqID = new CreatedIDs();
                using var reader = ExecuteReader("SELECT NextValue, MinDigits, Prefix FROM Core_Sequence WHERE ID = @id", "@id", request.SequenceID);
                if (reader.Read())
                {
                    seqID.SequenceID = request.SequenceID;
                    seqID.FirstValue = reader.GetInt32(0);
                    seqID.MinDigits = reader.GetInt32(1);
                    seqID.Prefix = reader.GetString(2);
                    // Count is copied from the request so the caller knows how many values follow
                    // FirstValue.
                    seqID.Count = request.Count;
                    //Update Value
                    ExecuteNonQuery("UPDATE Core_Sequence SET NextValue = @nextValue WHERE ID = @id", "@nextValue", seqID.FirstValue + seqID.Count, "@id", seqID.SequenceID);
                    createdIDs.Add(seqID);
                }
            }
            return createdIDs;
        }

        public override Model.Datamodel LoadDatabaseTables()
        {
            return LoadDatabase();
        }

        private Model.Datamodel LoadDatabase()
        {
            var model = new Model.Datamodel();
            // sqlite_master holds both kinds of object, so a single query finds them all; type is
            // then used to pick the column loader.
            using var reader = ExecuteReader("SELECT type, tbl_name FROM sqlite_master WHERE type IN ('view', 'table')");
            while (reader.Read())
            {
                if (reader.GetString(0) == "table")
                    AddTableColumn(model, reader.GetString(1));
                else
                    AddViewColumn(model, reader.GetString(1));
            }

            // Runs after every table and view has been added, so sequences land in the finished
            // model.
            LoadSequences(model);
            return model;
        }

        public override List<Model.Datamodel.View> LoadDatabaseViews()
        {
            // Builds the whole model, tables and sequences included, and returns only its views.
            return LoadDatabase().Views;
        }

        public override void ExecuteMultiStatementSql(string sql, params object[] parameters)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return;
            // Each placeholder token is turned into a semicolon so the whole script runs in one
            // ExecuteNonQuery call; blank input runs nothing.
            ExecuteNonQuery(sql.Replace("SQL_STATEMENT_SEPARATOR", ";"), parameters);
        }

        /// <summary>
        /// Refines the base cast for SQLite, which returns integers as long and dates as text. A
        /// bool column maps 1 to true and any other long, such as 0 or 2, to false.
        /// </summary>
        protected override object CastValue(object value, Datamodel.Column column, string columnName)
        {
            value = base.CastValue(value, column, columnName);
            if (column != null)
            {
                if (column.ClrType == "bool" && value is long l)
                {
                    return l == 1;
                }
                if (column.ClrType == "int" && value is long i)
                {
                    // An unchecked narrowing cast, so a long outside the int range wraps instead
                    // of throwing.
                    return (int)i;
                }
                if (column.ClrType == "DateTime" && value is string str)
                {
                    // A string matching neither date format, such as an ISO date, is parsed as it is.
                    return GetDateTimeFromString(str) ?? DateTime.Parse(str, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            return value;
        }

        public override void InsertEntities(List<DynamicEntity> entities)
        {
            var entitiesByTable = entities.GroupBy(e => e.Table);
            foreach (var grp in entitiesByTable)
            {
                var table = grp.Key;
                var baseStatement = "INSERT INTO " + table.FullName + " (" + string.Join(",", table.Columns.Select(c => c.Name)) + ") VALUES ";
                foreach (var entity in grp)
                {
                    var inserts = new List<string>();
                    var parameters = new List<object>();

                    foreach (var column in table.Columns)
                    {
                        inserts.Add("@C" + column.Name);
                        parameters.Add("@C" + column.Name);
                        // JSON values are stored as their ToString text, and null stays null.
                        if (column.Database.Type == "JSON")
                        {
                            parameters.Add(entity.Value(column.Name)?.ToString());
                        }
                        else
                            parameters.Add(entity.HasField(column.Name) ? entity.Value(column.Name) : null);
                    }
                    ExecuteNonQuery(baseStatement + "(" + string.Join(",", inserts) + ")", parameters.ToArray());
                }
            }
        }

        public override void UpdateEntities(List<DynamicEntity> entities, bool updateVersion = true)
        {
            foreach (var entity in entities)
            {
                var parameters = new List<object>();
                // Keys are lowercased and filtered to real table columns, leaving out version and
                // eclass. The sequence is lazy and is walked twice, for the parameters and for the
                // SET clause, which keeps both in the same order.
                var updateableColumns = entity.Keys.Select(f => f.ToLowerInvariant()).Where(f => f != "version" && f != "eclass").Where(f => entity.Table.HasColumn(f));
                foreach (var column in updateableColumns)
                {
                    parameters.Add("@" + column);
                    if (entity.Table.FindColumn(column).Database.Type == "JSON")
                    {
                        parameters.Add(entity.Value(column)?.ToString());
                    }
                    else
                        parameters.Add(entity.Value(column));
                }
                string sql = "UPDATE " + entity.Table.FullName + " SET " + string.Join(",", updateableColumns.Select(f => f + " = @" + f));
                if (updateVersion && entity.Table.IsUpdateable)
                {
                    sql += ", Version = Version + 1";
                }

                // The WHERE clause needs an id key among the entity's fields, since @id is bound
                // only from updateableColumns.
                ExecuteNonQuery(sql + " WHERE id = @id", parameters.ToArray());
                if (updateVersion && entity.Table.IsUpdateable)
                {
                    // Reuses the same parameters, which carry @id, to read back the version the
                    // database just raised and stores it on the entity.
                    entity["Version"] = Convert.ToInt32(ExecuteScalar("SELECT Version FROM " + entity.Table.FullName + " WHERE id = @id", parameters.ToArray()));
                }
            }
        }

        /// <summary>
        /// The pattern with milliseconds is tried first because the shorter pattern would also
        /// match such a string and drop the milliseconds. Neither pattern is anchored, so a match
        /// can sit anywhere in the text. Out-of-range parts such as month 13 make the DateTime
        /// constructor throw, and null means no match.
        /// </summary>
        private DateTime? GetDateTimeFromString(string date)
        {
            var pattern = "(\\d{4})-(\\d{2})-(\\d{2}) (\\d{2}):(\\d{2}):(\\d{2})\\.(\\d{3})";
            var match = Regex.Match(date, pattern);
            if (match.Success)
            {
                var year = Convert.ToInt32(match.Groups[1].Value);
                var month = Convert.ToInt32(match.Groups[2].Value);
                var day = Convert.ToInt32(match.Groups[3].Value);
                var hour = Convert.ToInt32(match.Groups[4].Value);
                var minute = Convert.ToInt32(match.Groups[5].Value);
                var second = Convert.ToInt32(match.Groups[6].Value);
                var millisecond = Convert.ToInt32(match.Groups[7].Value);
                return new DateTime(year, month, day, hour, minute, second, millisecond);
            }
            pattern = "(\\d{4})-(\\d{2})-(\\d{2}) (\\d{2}):(\\d{2}):(\\d{2})";
            match = Regex.Match(date, pattern);
            if (match.Success)
            {
                var year = Convert.ToInt32(match.Groups[1].Value);
                var month = Convert.ToInt32(match.Groups[2].Value);
                var day = Convert.ToInt32(match.Groups[3].Value);
                var hour = Convert.ToInt32(match.Groups[4].Value);
                var minute = Convert.ToInt32(match.Groups[5].Value);
                var second = Convert.ToInt32(match.Groups[6].Value);
                return new DateTime(year, month, day, hour, minute, second);
            }
            return null;
        }

        private void AddTableColumn(Datamodel model, string fullName)
        {
            // Leaves out identity, audit, SQLite bookkeeping and schema-version tables, which are
            // kept out of the model.
            if (fullName.Contains("OpenIddict") || fullName.Contains("AspNet") || fullName.StartsWith("_Audit", StringComparison.Ordinal)
                || fullName == "sqlite_sequence"
                || fullName == "SchemaVersions" || fullName == "OblatecSchemaVersion")
                return;
            // In SQLITE Names are unique
            var group = fullName.Substring(0, fullName.IndexOf('_'));
            // Names split at the first underscore, so "Sales_Order_Line" gives group "Sales" and
            // name "Order_Line"; a name with no underscore makes IndexOf return -1 and Substring
            // throw.
            var name = fullName.Substring(fullName.IndexOf('_') + 1);

            // New Table
            if (!model.Tables.Any(t => t.FullName == fullName))
                model.Tables.Add(new Datamodel.Table(name) { Name = name, Group = group });

            // Single is safe here because the table was added just above if it was missing.
            var oblatecTable = model.Tables.Single(t => t.FullName == fullName);

            using (var reader = ExecuteReader("PRAGMA table_info(" + fullName + ")"))
                while (reader.Read())
                {
                    var column = CreateColumnFromTableInfoRow(reader);
                    column.Table = oblatecTable;
                    oblatecTable.Columns.Add(column);
                }
        }

        private void AddViewColumn(Datamodel model, string fullName)
        {
            // Views whose names do not match the base pattern are ignored; group 1 of the match is
            // the group and group 2 is the view name.
            var match = OBLATEC_VIEW_NAME_PATTERN.Match(fullName);
            if (!match.Success)
                return;

            string group = match.Groups[1].Value;
            string viewName = match.Groups[2].Value;

            if (!model.Views.Any(t => t.Name == viewName && t.Group == group))
            {
                // New View
                model.Views.Add(new Datamodel.View { Name = viewName, Group = group });
            }

            var oblatecView = model.Views.Single(t => t.Name == viewName && t.Group == group);

            using (var reader = ExecuteReader("PRAGMA table_info(" + fullName + ")"))
                while (reader.Read())
                {
                    // View columns are added without setting their Table.
                    oblatecView.Columns.Add(CreateColumnFromTableInfoRow(reader));
                }
        }

        /// <summary>
        /// Reads name, declared type, notnull and pk from a table_info row. An empty declared type
        /// falls back to VARCHAR. The constructor gets true for notnull "0" and true for pk "1".
        /// </summary>
        private Datamodel.Column CreateColumnFromTableInfoRow(IDataReader reader)
        {
            // Extract columnType and convert to our terms
            string columnType = reader.GetString(2).ToUpperInvariant();
            if (string.IsNullOrEmpty(columnType))
            {
                columnType = "VARCHAR";
            }
            var column = new Datamodel.Column(reader.GetString(1), null, reader.GetString(3) == "0", reader.GetString(5) == "1");
            column.Database.SetSqliteType(columnType);
            return column;
        }
    }
}
