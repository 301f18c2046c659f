/*
 * Holds an in-memory description of tables and views with their columns, and resolves them by
 * name. Datamodel keeps lists of Table and View and fills case-insensitive caches on first lookup.
 * It can also build filtered copies of itself and copy in column details loaded elsewhere. Table
 * derives from View and can append a fixed set of shared columns chosen by its category. Each
 * Column owns a ColumnDatabase, ColumnUI and ColumnValidation that point back to it. Setting
 * ColumnDatabase.Type parses any size, then derives per-database type names, the column's ClrType
 * and an Edm name, which the other parts read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common;
using Oblatec.Core.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
namespace Oblatec.Core.DataAccess.Model
{
    public class Datamodel
    {
        public List<Table> Tables { get; set; } = new List<Table>();
        public List<View> Views { get; set; } = new List<View>();
        [JsonIgnore] public string DataAccess { get; set; } = "DP";
        [JsonIgnore] public List<Sequence> Sequences { get; set; } = new List<Sequence>();
        /// <summary>
        /// Keys compare without regard to case, so "Sample" and "SAMPLE" share one entry. Nothing
        /// in this class removes entries, so an object found once keeps being returned even after
        /// the Tables or Views lists are replaced.
        /// </summary>
        private ConcurrentDictionary<string, Table> _cachedTables = new ConcurrentDictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds whatever FindView returned, which can be a Table, since Table derives from View.
        /// </summary>
        private ConcurrentDictionary<string, View> _cachedViews = new ConcurrentDictionary<string, View>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Checks the cache first, then searches Views, and searches Tables only when no view
        /// matched. A view therefore wins over a table of the same name. A null name makes the
        /// ConcurrentDictionary lookup throw ArgumentNullException.
        /// </summary>
        public View FindView(string name)
        {
            if (!_cachedViews.TryGetValue(name, out var found))
            {
                try
                {
                    // SingleOrDefault throws InvalidOperationException when two entries in the
                    // same list match. The catch below turns that into a message for the user.
                    found = Views.SingleOrDefault(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (found == null)
                        found = Tables.SingleOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                }
                catch (InvalidOperationException)
                {
                    throw new UserMessageException("Couldn't retrieve view or table because there is two or more views or tables called: " + name);
                }

                // A name that is not found is not cached, so every later call for it searches both
                // lists again and throws again.
                if (found == null)
                    throw new UserMessageException("Could not find view: " + name);
                // If another thread added the same name first, TryAdd keeps that entry and this
                // call still returns its own match from the same lists.
                _cachedViews.TryAdd(name, found);
            }

            return found;
        }
        /// <summary>
        /// Searches Tables only. Duplicate names make SingleOrDefault throw
        /// InvalidOperationException directly, because this method has no catch of its own. A
        /// missing name throws UserMessageException and is not cached.
        /// </summary>
        public Table FindTable(string name)
        {
            if (!_cachedTables.TryGetValue(name, out var found))
            {
                found = Tables.SingleOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (found == null)
                    throw new UserMessageException("Could not find table: " + name);
                _cachedTables.TryAdd(name, found);
            }
            return found;
        }
        public const int N_SHARED_COLS_PRIMARY = 16;
        public const int N_SHARED_COLS_PLAIN = 2;
        /// <summary>
        /// These category strings are compared ordinally and with case against Table.TableCategory.
        /// RESULT_ENTITY is also compared against ClassInheritsFrom in the filters below.
        /// </summary>
        public const string PRIMARY_ENTITY = "PrimaryEntity";
        public const string RESULT_ENTITY = "ResultEntity";
        public const string RAW = "Raw";
        public const string BASIC_ENTITY = "BasicEntity";
        public const string ASSOCIATED = "Associated";
        public const string PROJECT_MULTI = "Multi";
        public const string PROJECT_SINGLE = "Single";
        /// <summary>
        /// Creates a new datamodel that is cut down to only tables relevant for admins.
        /// </summary>
        public Datamodel GetAdminDatamodel()
        {
            // Contains is a substring test, and "?. != false" counts a null scope like one
            // containing "None". A table is dropped only when both scopes are null or contain
            // "None", unless it inherits from ResultEntity. For example, Read "None" with Write
            // "Admin" is kept. A view needs a non-null ReadAccessScope without "None". The copy
            // shares the same Table and View objects, starts with empty caches and does not copy
            // Sequences or DataAccess.
            return new Datamodel
            {
                Tables = this.Tables.Where(x => !(x.ReadAccessScope?.Contains("None") != false && x.WriteAccessScope?.Contains("None") != false) || x.ClassInheritsFrom == RESULT_ENTITY).ToList(),
                Views = this.Views.Where(x => x.ReadAccessScope?.Contains("None") == false).ToList()
            };
        }
        /// <summary>
        /// Matched with substring Contains, so any scope text that includes one of these words
        /// counts, such as "Project" inside a longer string.
        /// </summary>
        private static List<string> _allowedAccessScopes = new List<string> { "All", "Department", "Project", "Custom" };
        /// <summary>
        /// Creates a new datamodel that is cut down to only tables relevant for non-admins.
        /// </summary>
        public Datamodel GetNonAdminDatamodel()
        {
            // A table is kept if it is Associated, if either scope contains an allowed word, or if
            // it inherits from ResultEntity. With the default scopes of "Admin", a table is
            // dropped unless it meets the first or last test. Contains is called without a null
            // check, so a table that reaches the scope tests must have non-null scopes.
            return new Datamodel
            {
                Tables = this.Tables.Where(x => x.TableCategory == ASSOCIATED || _allowedAccessScopes.Any(a => x.ReadAccessScope.Contains(a)) || _allowedAccessScopes.Any(a => x.WriteAccessScope.Contains(a)) || x.ClassInheritsFrom == RESULT_ENTITY).ToList(),
                Views = this.Views.Where(x => _allowedAccessScopes.Any(a => x.ReadAccessScope.Contains(a))).ToList()
            };
        }

        /// <summary>
        /// Matches on FullName with ordinal, case-sensitive equality. It replaces each matched
        /// view's whole Columns list with the loaded one. Loaded views with no match are ignored,
        /// and only the first model view with a given FullName is updated.
        /// </summary>
        public void UpdateViewColumns(List<View> loadedViews)
        {
            foreach (var view in loadedViews)
            {
                var found = Views.FirstOrDefault(v => v.FullName == view.FullName);
                if (found != null)
                    found.Columns = view.Columns;
            }
        }
        /// <summary>
        /// Unlike views, a matched table keeps its own Column objects and only copies the loaded
        /// spelling of each name into DBName. Columns are matched by lowercase name. For example, a
        /// model column "CreatedUtc" that matches a loaded "CREATEDUTC" gets DBName "CREATEDUTC".
        /// Columns with no loaded counterpart keep their earlier DBName.
        /// </summary>
        public void UpdateTableColumns(List<Table> loadedTables)
        {
            foreach (var table in loadedTables)
            {
                var found = Tables.FirstOrDefault(v => v.FullName == table.FullName);
                if (found != null)
                {
                    foreach (var tc in found.Columns)
                    {

                        var loaded = table.Columns.FirstOrDefault(c => c.NameLC == tc.NameLC);
                        if (loaded != null)
                        {
                            tc.Database.DBName = loaded.Name;
                        }
                    }
                }
            }
        }
        public class Column
        {
            /// <summary>
            /// Both backing fields are filled from Name on first read and not recomputed while
            /// non-empty. Renaming a column after NameLC or NameLCF has been read leaves them
            /// stale, which also affects Table.FindColumn and UpdateTableColumns. A null Name makes
            /// NameLC throw.
            /// </summary>
            private string _nameLC;
            private string _nameLCF;
            /// <summary>
            /// Set only by the constructor that takes a Table, and left null otherwise.
            /// </summary>
            [JsonIgnore] public Table Table { get; set; }
            public ColumnDatabase Database { get; set; }
            [JsonIgnore] public bool AdditionalOwner { get; set; }
            [JsonIgnore] public string NameLC { get { if (string.IsNullOrEmpty(_nameLC)) _nameLC = Name.ToLowerInvariant(); return _nameLC; } }
            [JsonProperty("accessor")]
            public string NameLCF { get { if (string.IsNullOrEmpty(_nameLCF)) _nameLCF = Name.ToLowerFirst(); return _nameLCF; } }
            public string Label { get; set; }
            [JsonIgnore] public bool IsAlwaysVisible { get; set; }
            [JsonIgnore] public bool RequireAuditEvent { get; set; } = false;
            [JsonIgnore] public string DefaultValue { get; set; }
            public string Name { get; set; }

            [JsonIgnore] public string ClrType { get; set; }
            [JsonProperty("type")]
            public string TSType { get { return Database.TSType; } }
            public string Description { get; set; }
            [JsonProperty("ui")]
            public ColumnUI UI { get; set; }
            public ColumnValidation Validation { get; set; }
            [JsonIgnore] public bool Searchable { get; set; }
            [JsonProperty("readonly")] public bool ReadOnly { get; set; }
            /// <summary>
            /// Creates the three helper objects, each holding a reference back to this column. The
            /// other constructors chain here first, so Validation already exists when the
            /// ColumnDatabase.Size setter writes Validation.Max.
            /// </summary>
            public Column()
            {
                if (UI == null)
                    UI = new ColumnUI(this);
                if (Validation == null)
                    Validation = new ColumnValidation(this);
                if (Database == null)
                    Database = new ColumnDatabase(this);
            }
            /// <summary>
            /// Replaces the Database created by this() with one built from the arguments. The
            /// initializer assigns Type last, and its setter parses the size and runs SetTypes. For
            /// example, "VARCHAR(30)" leaves Type "VARCHAR", Size "30", Validation.Max 30 and
            /// ClrType "string".
            /// </summary>
            public Column(string name, string type, bool allowNull, bool isPrimaryKey) : this()
            {
                Name = name;
                Database = new ColumnDatabase(this) { DBName = name, IsPrimaryKey = isPrimaryKey, AllowNull = allowNull, Type = type };
            }
            /// <summary>
            /// Adds the owning table, the shared flag, an optional foreign key target and
            /// visibility on top of the four-argument constructor.
            /// </summary>
            public Column(Table table, string name, string type, bool allowNull, bool isShared, bool isPrimaryKey, string foreignKeyTo = null, bool isAlwaysVisible = false) : this(name, type, allowNull, isPrimaryKey)
            {
                this.Table = table;
                Database.IsShared = isShared;
                Database.ForeignKeyTo = foreignKeyTo;
                this.IsAlwaysVisible = isAlwaysVisible;
            }
            public override string ToString()
            {
                // For example, a primary key column produces "ID [VARCHAR 30 NOT NULL PRIMARY]";
                // an empty Size or null-allowed column leaves blanks between the spaces.
                return Name + " [" + Database.Type + " " + Database.Size + " " + Database.AllowNullString + " " + (Database.IsPrimaryKey ? "PRIMARY" : "") + "]";
            }
        }
        /// <summary>
        /// Holds the storage side of one column. Assigning Type (or calling one of the Set...Type
        /// methods) recomputes every derived type name and writes ClrType back onto the owning
        /// column.
        /// </summary>
        public class ColumnDatabase
        {
            private readonly Column _column;
            private string _size;
            private string _type;
            [JsonIgnore] public bool CreateIndex { get; set; } = false;
            [JsonIgnore] public bool Unique { get; set; } = false;

            public ColumnDatabase(Column column)
            {
                _column = column;
            }
            public string ForeignKeyTo { get; set; }
            public bool IsMasterID { get; set; }
            public bool IsShared { get; set; }
            [JsonIgnore] public bool IsPrimaryKey { get; set; }
            [JsonIgnore]
            public string NullableOperator
            {
                get
                {
                    // Gives "?" only for a null-allowed column whose ClrType is not string or
                    // byte[]. For example, int with AllowNull true gives "?", while string always
                    // gives "".
                    return (_column.ClrType == "string" || _column.ClrType == "byte[]") ? "" : (AllowNull ? "?" : "");
                }
            }
            [JsonIgnore] public bool AllowNull { get; set; }
            [JsonIgnore] public string AllowNullString { get { return AllowNull ? "" : "NOT NULL"; } }
            [JsonIgnore] public string UpgradeDefaultValue { get; set; }
            /// <summary>
            /// Set from the column name at construction and overwritten by
            /// Datamodel.UpdateTableColumns.
            /// </summary>
            [JsonIgnore] public string DBName { get; internal set; }
            /// <summary>
            /// Also writes Validation.Max when the text parses as an integer. For example, "30"
            /// sets Max to 30, while "MAX" or "18,4" leave Max unchanged.
            /// </summary>
            [JsonIgnore] public string Size
            {
                get { return _size; }
                set
                {
                    _size = value;
                    if (int.TryParse(_size, out var size))
                    {
                        _column.Validation.Max = size;
                    }
                }
            }
            [JsonIgnore]
            public string Type
            {
                get { return _type; }
                // Null or empty input is ignored and the previous type kept. Otherwise the value
                // is upper-cased and, when at least two characters precede "(", split into base
                // type and size. For example, "nvarchar(max)" gives Type "NVARCHAR" and Size
                // "MAX", and "decimal(18,4)" gives "DECIMAL" and "18,4".
                set
                {
                    if (string.IsNullOrEmpty(value))
                        return;
                    _type = value.ToUpperInvariant();
                    var iOfOpenBrace = _type.IndexOf('(');
                    if (iOfOpenBrace > 1)
                    {
                        var baseType = _type.Substring(0, iOfOpenBrace);
                        var match = reSize.Match(_type);

                        // Size is only replaced when the whole value matches the pattern. Without
                        // parentheses the earlier Size stays, so setting "VARCHAR" after
                        // "VARCHAR(MAX)" keeps "MAX" and the MAX-dependent mappings.
                        if (match.Success)
                        {
                            Size = match.Groups[1].Value;
                        }
                        _type = baseType;
                    }
                    // Runs after Size and the base type are both set, because the VARCHAR and
                    // NVARCHAR branches read Size.
                    SetTypes();
                }
            }
            /// <summary>
            /// Captures everything between the first "(" after a word and a closing ")" at the very
            /// end. A value with trailing text after ")" does not match.
            /// </summary>
            private static Regex reSize = new Regex(@"^\w+\((.*)\)$");
            [JsonIgnore] public string TSType { get; private set; }
            [JsonIgnore] public string EdmType { get; private set; }
            [JsonIgnore] public string OracleType { get; private set; }
            [JsonIgnore] public string PostgresType { get; private set; }
            [JsonIgnore] public string SqliteType { get; private set; }
            [JsonIgnore] public string SqlServerType { get; private set; }
            [JsonIgnore] public Type DataTableType { get; private set; }
            [JsonIgnore] public DbType DbType { get; private set; }
            [JsonIgnore] public bool IsStringType
            {
                get
                {
                    // Compares the normalized base type, so CHAR, JSON and other text types return
                    // false.
                    return this.Type == "VARCHAR" || this.Type == "NVARCHAR";
                }
            }
            /// <summary>
            /// Starts every dialect name, ClrType and TSType from Type, with a string DataTable
            /// type and AnsiString, and then lets the switch override them. An unlisted type such
            /// as "XML" keeps ClrType "XML", TSType "xml" and DbType AnsiString. SetEdmType runs
            /// last because it reads the ClrType chosen here.
            /// </summary>
            private void SetTypes()
            {
                SqlServerType = Type;
                SqliteType = Type;
                OracleType = Type;
                PostgresType = Type;
                _column.ClrType = Type;
                DataTableType = typeof(string);
                DbType = DbType.AnsiString;
                TSType = Type.ToLowerInvariant();
                switch (Type)
                {
                    // Forces Size to "MAX". Through the Size setter this leaves Validation.Max
                    // unchanged. TSType stays the lower-cased type, for example "json".
                    case "JSON":
                    case "HTML":
                    case "CLOB":
                        SqlServerType = "NVARCHAR";
                        Size = "MAX";
                        SqliteType = "NVARCHAR";
                        OracleType = "NCLOB";
                        PostgresType = "TEXT";
                        _column.ClrType = "string";
                        DbType = DbType.String;
                        break;
                    // Also forces Size to "MAX" and is the only case that gives a byte[] ClrType,
                    // which NullableOperator treats like string.
                    case "BLOB":
                        SqlServerType = "VARBINARY";
                        Size = "MAX";
                        SqliteType = "VARBINARY";
                        OracleType = "BLOB";
                        PostgresType = "BYTEA";
                        _column.ClrType = "byte[]";
                        DataTableType = typeof(byte[]);
                        DbType = DbType.Binary;
                        break;
                    // SQL Server and Postgres keep "INT" and TSType stays "int". Only Sqlite and
                    // Oracle get other names.
                    case "INT":
                        SqliteType = "INTEGER";
                        OracleType = "NUMBER(10,0)";
                        _column.ClrType = "int";
                        DataTableType = typeof(int);
                        DbType = DbType.Int32;
                        break;
                    case "BIGINT":
                        SqliteType = "INTEGER";
                        OracleType = "NUMBER(20,0)";
                        _column.ClrType = "long";
                        DataTableType = typeof(long);
                        DbType = DbType.Int64;
                        TSType = "long";
                        break;
                    // Both spellings keep their own SQL Server and Sqlite names and share TSType
                    // "datetime", unlike DATE, whose TSType stays "date".
                    case "DATETIME":
                    case "DATETIME2":
                        OracleType = "DATE";
                        PostgresType = "TIMESTAMP";
                        _column.ClrType = "DateTime";
                        DataTableType = typeof(DateTime);
                        DbType = DbType.DateTime;
                        TSType = "datetime";
                        break;
                    case "DATE":
                        SqlServerType = "DATETIME";
                        SqliteType = "DATETIME";
                        OracleType = "DATE";
                        PostgresType = "TIMESTAMP";
                        _column.ClrType = "DateTime";
                        DataTableType = typeof(DateTime);
                        DbType = DbType.DateTime;
                        break;
                    // The outcome depends on Size. For example, "MAX" gives Oracle CLOB, Postgres
                    // TEXT and AnsiString, while "30" gives VARCHAR2, VARCHAR and
                    // AnsiStringFixedLength.
                    case "VARCHAR":
                        OracleType = Size == "MAX" ? "CLOB" : "VARCHAR2";
                        PostgresType = Size == "MAX" ? "TEXT" : "VARCHAR";
                        _column.ClrType = "string";
                        DbType = Size == "MAX" ? DbType.AnsiString : DbType.AnsiStringFixedLength;
                        TSType = "string";
                        break;
                    case "NVARCHAR":
                        OracleType = Size == "MAX" ? "NCLOB" : "NVARCHAR2";
                        PostgresType = Size == "MAX" ? "TEXT" : "VARCHAR";
                        _column.ClrType = "string";
                        DbType = Size == "MAX" ? DbType.String : DbType.StringFixedLength;
                        TSType = "string";
                        break;
                    // Every dialect name stays "CHAR"; only the CLR, DbType and TS names change.
                    case "CHAR":
                        _column.ClrType = "string";
                        DbType = DbType.AnsiStringFixedLength;
                        TSType = "string";
                        break;
                    case "BIT":
                    case "BOOL":
                        SqliteType = "BIT";
                        SqlServerType = "BIT";
                        OracleType = "NUMBER(1,0)";
                        PostgresType = "BOOLEAN";
                        _column.ClrType = "bool";
                        DataTableType = typeof(bool);
                        DbType = DbType.Boolean;
                        TSType = "boolean";
                        break;
                    // Oracle always gets NUMBER(18,4); a size parsed from the type is not used
                    // here.
                    case "DECIMAL":
                        OracleType = "NUMBER(18,4)";
                        _column.ClrType = "decimal";
                        DataTableType = typeof(decimal);
                        DbType = DbType.Decimal;
                        break;
                    case "FLOAT":
                        OracleType = "DOUBLE PRECISION";
                        PostgresType = "DOUBLE PRECISION";
                        _column.ClrType = "double";
                        DataTableType = typeof(double);
                        DbType = DbType.Double;
                        break;
                }
                SetEdmType();
            }
            /// <summary>
            /// Maps bool, int, long, byte[] and DateTime explicitly, so DateTime becomes
            /// "Edm.DateTimeOffset". Every other ClrType, including unlisted upper-case names, goes
            /// through ToUpperFirst after the "Edm." prefix.
            /// </summary>
            private void SetEdmType()
            {
                var edmType = "Edm.";
                switch (_column.ClrType)
                {
                    case "bool":
                        edmType += "Boolean";
                        break;
                    case "int":
                        edmType += "Int32";
                        break;
                    case "long":
                        edmType += "Int64";
                        break;
                    case "byte[]":
                        edmType += "Binary";
                        break;
                    case "DateTime":
                        edmType += "DateTimeOffset";
                        break;
                    default:
                        edmType += _column.ClrType.ToUpperFirst();
                        break;
                }
                EdmType = edmType;
            }

            /// <summary>
            /// Stores the given text as the base type without upper-casing it or splitting out a
            /// size. Only an exact "INTEGER" becomes "INT". SetTypes then recomputes every name, so
            /// SqliteType ends as whatever that mapping gives. For example, "INTEGER" becomes "INT"
            /// and then "INTEGER" again with ClrType "int", while "TEXT" matches no case and yields
            /// ClrType "TEXT".
            /// </summary>
            public void SetSqliteType(string type)
            {
                SqliteType = type;
                _type = type;
                switch (SqliteType)
                {
                    case "INTEGER":
                        _type = "INT";
                        break;
                }
                SetTypes();
            }
            /// <summary>
            /// The assignment to SqlServerType is overwritten by SetTypes, which derives it from
            /// the raw text. Sizes in parentheses are kept in Type, so "VARCHAR(30)" matches no
            /// case.
            /// </summary>
            public void SetSqlServerType(string type)
            {
                SqlServerType = type;
                _type = type;
                SetTypes();
            }
            /// <summary>
            /// Same as the SQL Server variant. For example, "NUMBER(10,0)" matches no case, so
            /// ClrType becomes "NUMBER(10,0)" rather than int.
            /// </summary>
            public void SetOracleType(string type)
            {
                OracleType = type;
                _type = type;
                SetTypes();
            }
        }
        public class ColumnUI
        {
            private readonly Column _column;
            private string _placeholder;
            public ColumnUI(Column column)
            {
                _column = column;
            }
            /// <summary>
            /// Falls back to the column's Label on read and keeps it. While Label is null the
            /// fallback is retried on each read. After a non-null value is kept, later Label
            /// changes are not seen. Setting null brings the fallback back.
            /// </summary>
            public string Placeholder
            {
                get
                {
                    if (_placeholder == null)
                        _placeholder = _column.Label;
                    return _placeholder;
                }
                set
                {
                    _placeholder = value;
                }
            }
            public string Editor { get; set; }
            public object Options { get; set; }
        }
        public class ColumnValidation
        {
            private readonly Column _column;
            private dynamic _default;
            public ColumnValidation(Column column)
            {
                this._column = column;
            }
            public int? Min { get; set; }
            public int? Max { get; set; }
            public string Pattern { get; set; }
            /// <summary>
            /// Derived on each read from Database.AllowNull and Database.Unique, so it follows any
            /// later change there.
            /// </summary>
            public bool Required { get { return !_column.Database.AllowNull; } }
            public bool Unique { get { return _column.Database.Unique; } }
            /// <summary>
            /// Parses DefaultValue by ClrType and caches the result. A null result is not cached
            /// and is recomputed on every read. A string or DateTime default must have at least two
            /// characters, because its first and last characters are stripped. For example, "'abc'"
            /// gives "abc", and "x" makes Substring throw ArgumentOutOfRangeException.
            /// </summary>
            public object Default
            {
                get
                {
                    if (_default == null)
                    {
                        _default = _column.DefaultValue;
                        if (!string.IsNullOrEmpty(_column.DefaultValue))
                        {
                            if (_column.ClrType == "bool")
                            {
                                // Only the exact text "1" gives true; any other non-empty default
                                // gives false.
                                _default = (_default == "1");
                            }
                            else if (_column.ClrType == "int")
                            {
                                _default = int.Parse(_default);
                            }
                            else if (_column.ClrType == "long")
                            {
                                _default = long.Parse(_default);
                            }
                            else if (_column.ClrType == "float")
                            {
                                _default = float.Parse(_default);
                            }
                            else if (_column.ClrType == "double")
                            {
                                _default = double.Parse(_default);
                            }
                            else if (_column.ClrType == "string")
                            {
                                _default = _default.Substring(1, _column.DefaultValue.Length - 2);
                            }
                            else if (_column.ClrType == "DateTime")
                            {
                                _default = DateTime.Parse(_default.Substring(1, _column.DefaultValue.Length - 2));
                            }
                            // JSON columns have ClrType "string", so the outer characters are
                            // already stripped here. For example, "'[]'" becomes "[]" and then a
                            // JArray.
                            if (_column.Database.Type == "JSON")
                            {
                                _default = JToken.Parse(_default);
                            }
                        }
                        else
                        {
                            // An empty or null default on a bool column gives false and is cached.
                            // For other types, an empty string is returned as is.
                            if (_column.ClrType == "bool")
                            {
                                _default = false;
                            }
                        }
                    }
                    return _default;
                }
            }
        }
        public class Table : View
        {
            public string TableCategory { get; set; }
            [JsonIgnore] public bool IsRaw { get; set; }
            [JsonIgnore] public bool IsInEntityIndex { get; set; }
            /// <summary>
            /// True only for PrimaryEntity, ResultEntity or BasicEntity; Associated and other
            /// categories are not entities.
            /// </summary>
            public bool IsEntity { get { return TableCategory == PRIMARY_ENTITY || TableCategory == RESULT_ENTITY || TableCategory == BASIC_ENTITY; } }
            [JsonIgnore] public Type CSType { get; set; }
            [JsonIgnore] public string ClassInheritsFrom { get; set; }
            [JsonIgnore] public string IDPrefix { get; set; }
            /// <summary>
            /// True when IDPrefix is set and is not "Manual" in any casing. For example, "PRJ"
            /// gives true, while "manual" or null gives false.
            /// </summary>
            [JsonIgnore] public bool IDIsGeneratedSequence { get { return !string.IsNullOrEmpty(IDPrefix) && !IDPrefix.Equals("Manual", StringComparison.InvariantCultureIgnoreCase); } }
            [JsonIgnore] public bool DoAudit { get; set; }
            [JsonIgnore] public bool IsUpdateable { get; set; }
            public string Description { get; set; }
            public string Label { get; set; }
            /// <summary>
            /// Uses Name, which already carries any app prefix. For example, "X_Sample" gives
            /// "X_SampleID".
            /// </summary>
            [JsonIgnore] public string SequenceID { get { return this.Name + "ID"; } }
            [JsonIgnore] public int IDMinDigits { get; set; } = 4;
            [JsonIgnore] public string WriteAccessScope { get; set; } = "Admin";
            [JsonIgnore] public string[] Status { get; set; } = new[] { "Initial", "InProgress", "Completed" };

            /// <summary>
            /// Default column order; Create falls back to this list when it has not been set.
            /// </summary>
            public List<string> View { get; set; } = new List<string>();

            public List<string> Create
            {
                get
                {
                    // Returns the View list instance itself, not a copy, so changing the result
                    // changes View. Once read, replacing View no longer affects Create unless
                    // Create is set back to null.
                    if (_create == null)
                        _create = this.View;
                    return _create;
                }
                set
                {
                    _create = value;
                }
            }

            public List<string> Update
            {
                get
                {
                    // Chains to Create, which may in turn be the View list, so all three can be
                    // the same list object.
                    if (_update == null)
                        _update = this.Create;
                    return _update;
                }
                set
                {
                    _update = value;
                }
            }
            /// <summary>
            /// A plain Dictionary with no locking. It also stores misses as null, so a column added
            /// after a failed lookup is still reported missing.
            /// </summary>
            private readonly Dictionary<string, Column> _cachedColumns = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);
            private List<string> _create; // The ordering of columns for creation forms.
            private List<string> _update; //The ordering of columns for propertychange (edit) forms, same as create by default

            /// <summary>
            /// Setting Name computes FullName with a null Group, for example "_Sample", until Group
            /// is assigned. Type.GetType with an unqualified name returns null when no such type is
            /// found.
            /// </summary>
            public Table(string name)
            {
                this.Name = name;
                CSType = Type.GetType("Oblatec.Core.DataAccess." + name);
            }
            /// <summary>
            /// Matches the lower-cased column name without regard to case. Two columns with the
            /// same lower-case name make SingleOrDefault throw before anything is cached. A null
            /// name makes the dictionary throw ArgumentNullException.
            /// </summary>
            public Column FindColumn(string name)
            {
                if (!_cachedColumns.TryGetValue(name, out var found))
                {
                    found = Columns.SingleOrDefault(c => c.NameLC.Equals(name, StringComparison.OrdinalIgnoreCase));
                    _cachedColumns.Add(name, found);
                }

                return found;
            }
            public bool HasColumn(string name)
            {
                return FindColumn(name) != null;
            }
            /// <summary>
            /// Appends columns based on IsRaw, IsEntity, IsUpdateable and TableCategory, so those
            /// must be set before the call. Calling it twice adds duplicates, and FindColumn then
            /// throws for those names. For example, a table that is not updateable and outside the
            /// entity categories gets five columns: ID as BIGINT, SortIndex, CreatedDate,
            /// CreatedUtc and CreatedBy.
            /// </summary>
            public void CreateSharedColumns()
            {
                if (IsRaw) return;
                // Entity IDs are 30-character strings; every other non-raw table uses a BIGINT ID.
                if (IsEntity)
                    Columns.Add(new Column(this, "ID", "VARCHAR(30)", false, true, true, null, true));
                else
                    Columns.Add(new Column(this, "ID", "BIGINT", false, true, true, null, true));

                // The nested initializer sets UpgradeDefaultValue on the Database the constructor
                // built, rather than replacing it, so the parsed type and flags are kept.
                Columns.Add(new Column(this, "SortIndex", "INT", false, true, false, null, true) { Database = { UpgradeDefaultValue = "0" } });
                Columns.Add(new Column(this, "CreatedDate", "DATE", false, true, false, null, true) { Database = { UpgradeDefaultValue = "'01-01-1900'" } });
                Columns.Add(new Column(this, "CreatedUtc", "DATETIME2", false, true, false, null, true) { Database = { UpgradeDefaultValue = "'01-01-1900'", CreateIndex = true }, Label = "Created" });
                Columns.Add(new Column(this, "CreatedBy", "VARCHAR(30)", false, true, false, "User", true) { Database = { UpgradeDefaultValue = "'[N/A]'" } });

                if (IsUpdateable)
                {
                    Columns.Add(new Column(this, "Version", "INT", false, true, false, null, true) { Database = { UpgradeDefaultValue = "0" } });
                    Columns.Add(new Column(this, "ModifiedDate", "DATE", false, true, false, null, true) { Database = { UpgradeDefaultValue = "'01-01-1900'" } });
                    Columns.Add(new Column(this, "ModifiedUtc", "DATETIME2", false, true, false, null, true) { Database = { UpgradeDefaultValue = "'01-01-1900'", CreateIndex = true }, Label = "Last Modified" });
                    Columns.Add(new Column(this, "ModifiedBy", "VARCHAR(30)", false, true, false, "User", true) { Database = { UpgradeDefaultValue = "'[N/A]'" }, Label = "Last Modified By" });
                }
                // Primary and result entities share this block; only primary entities also get
                // DisplayID.
                if (TableCategory == PRIMARY_ENTITY || TableCategory == RESULT_ENTITY)
                {
                    var status = new Column(this, "Status", "VARCHAR(30)", false, true, false, null, true) { Database = { CreateIndex = true } };
                    status.UI.Editor = "select";
                    Columns.Add(status);

                    if (TableCategory == PRIMARY_ENTITY)
                    {
                        Columns.Add(new Column(this, "DisplayID", "VARCHAR(30)", true, true, false, null, true) { Database = { CreateIndex = true } });
                    }
                    // Name is marked unique for primary entities but not for result entities.
                    Columns.Add(new Column(this, "Name", "NVARCHAR(850)", false, true, false, null, true) { Database = { Unique = TableCategory != RESULT_ENTITY } });
                    Columns.Add(new Column(this, "DepartmentID", "VARCHAR(30)", true, true, false, "Department", true));
                    var type = new Column(this, "Type", "VARCHAR(100)", false, true, false, null, true) { Database = { CreateIndex = true } };
                    type.UI.Editor = "suggest";
                    Columns.Add(type);
                    Columns.Add(new Column(this, "Attributes", "JSON", true, true, false, null, false));
                    var tags = new Column(this, "Tags", "JSON", true, true, false, null, false);
                    tags.UI.Editor = "tags";
                    Columns.Add(tags);
                    var date = new Column(this, "Date", "DATE", true, true, false, null, true);
                    Columns.Add(date);
                }

                // Adds the last columns for each category; other categories get nothing more.
                switch (TableCategory)
                {
                    case PRIMARY_ENTITY:
                        Columns.Add(new Column(this, "Description", "NVARCHAR(MAX)", true, true, false, null, false));
                        Columns.Add(new Column(this, "UserID", "VARCHAR(30)", true, true, false, "User", true));
                        Columns.Add(new Column(this, "ExternalURI", "NVARCHAR(MAX)", true, true, false, null, true));
                        var externalIdCol = new Column(this, "ExternalID", "NVARCHAR(MAX)", true, true, false, null, true) { Label = "External ID", Description = "Can be used for referencing this data to external data not in Oblatec." };
                        Columns.Add(externalIdCol);
                        Columns.Add(new Column(this, "ExternalSystem", "VARCHAR(30)", true, true, false, null, true));
                        break;
                    case RESULT_ENTITY:
                        Columns.Add(new Column(this, "ResultSetID", "VARCHAR(30)", false, true, false, "ResultSet", true));
                        break;
                    case BASIC_ENTITY:
                        Columns.Add(new Column(this, "UserID", "VARCHAR(30)", true, true, false, "User", true));
                        break;
                }
            }
        }
        public class View
        {
            private string _name;
            private string _baseName;
            private string _group;
            private string _appPrefix;
            [JsonIgnore] public string AppPrefix { get { return _appPrefix; } set { _appPrefix = value; SetName(); } }
            public string Group { get { return _group; } set { _group = value; SetName(); } }
            public string Name { get { return _name; } set { SetName(value); } }
            [JsonIgnore] public string FullName { get; private set; }
            [JsonIgnore] public string SqlView { get; set; }
            /// <summary>
            /// Keeps the given name as the base and rebuilds Name and FullName whenever the name,
            /// prefix or group changes.
            /// </summary>
            private void SetName(string newName = null)
            {
                if (newName != null)
                {
                    _baseName = newName;
                }
                // The prefix goes before the name as it was given, so setting the prefix or the
                // group again does not repeat it.
                _name = string.IsNullOrEmpty(AppPrefix) ? _baseName : AppPrefix + "_" + _baseName;
                // For example, Group "Lab", AppPrefix "X" and name "Sample" give Name "X_Sample"
                // and FullName "Lab_X_Sample" for a table, or "Lab_V_X_Sample" for a view.
                FullName = (this is Table ? Group : Group + "_V") + "_" + _name;
            }
            public override string ToString()
            {
                return FullName;
            }
            public List<Column> Columns { get; set; } = new List<Column>();
            /// <summary>
            /// The default "Admin" holds none of the words the non-admin filter looks for, so such
            /// views are left out of that copy.
            /// </summary>
            [JsonIgnore] public string ReadAccessScope { get; set; } = "Admin";
            /// <summary>
            /// Serialized as "project" and empty unless set.
            /// </summary>
            [JsonProperty("project")] public string ProjectAssocation { get; set; } = string.Empty;
        }
    }
}
