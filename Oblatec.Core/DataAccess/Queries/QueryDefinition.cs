using Newtonsoft.Json.Linq;
using Oblatec.Core.Common;
using Oblatec.Core.DataAccess.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static Oblatec.Core.DataAccess.Queries.Definitions.QueryFromJSON;

namespace Oblatec.Core.DataAccess.Queries
{
    /// <summary>
    /// Describes one read against a single view: columns, filter tree, sortings, joins and paging.
    /// Joins are added as a side effect of AddFilter and AddSorting, so Model and View must be set
    /// before either is called.
    /// </summary>
    public class QueryDefinition
    {
        /// <summary>
        /// Context Model
        /// </summary>
        public Datamodel Model { get; set; }
        /// <summary>
        /// Entity class/view to query.
        /// </summary>
        public Datamodel.View View { get; set; }
        /// <summary>
        /// Fields to show on the result.  Keeping the fields to a minimum will increase performance.
        /// To get all fields you can set to null (results in equivalent of sql statement 'select *')
        /// </summary>
        public List<Field> Columns { get; set; } = new List<Field>();
        public List<Sorting> Sortings { get; set; } = new List<Sorting>();
        public List<Operation> Operations { get; set; } = new List<Operation>();
        public int Offset { get; set; }
        public int Fetch { get; set; }
        public bool CamelCasePropertyNames { get; set; } = true;
        /// <summary>
        /// Indicates that restricted and forbidden records should also be returned with an AccessType of restricted
        /// </summary>
        public bool IncludeRedacted { get; set; } = false;
        /// <summary>
        /// Indicates that the accesstype field should be included in the select clause (default <code>true</code>).
        /// </summary>
        public bool IncludeAccessTypeColumn { get; set; } = true;
        /// <summary>
        /// Indicates that the eclass_lc_name field should be included in the select clause (default <code>true</code>).
        /// </summary>
        public bool IncludeEClassColumn { get; set; } = true;
        /// <summary>
        /// Indicates that clobs should be included in the select (default <code>false</code>).
        /// Includes string/text fields, geometries, ad-hoc attachments (lnk_attachedtofilter.filter).
        /// </summary>
        public bool IncludeClobs { get; set; } = false;
        /// <summary>
        /// Indicates that Select distinct to be included in query. Used for some object attachment scenarios.
        /// </summary>
        public bool IsDistinct { get; set; } = false;
        /// <summary>
        /// DistinctColumn Name
        /// </summary>
        public Field DistinctColumn { get; set; } = new Field("ent.id");
        /// <summary>
        /// FilterExpression is a expression that is used to parse filter expression to build the where clause.
        /// </summary>
        public Filter FilterExpression { get; set; }
        public string XRefToID { get; set; }
        public string XRefFromID { get; set; }
        public string XRefType { get; set; }
        public string CustomWhere { get; set; }
        public class RowFilter
        {
            public string Field { get; set; }
            public double Min { get; set; }
            public double Max { get; set; }
        }
        public class Operation
        {
            public string Field { get; set; }
            public string Type { get; set; }
            public List<string> Columns { get; set; }
            public List<RowFilter> RowFilters { get; set; }
        }
        public class Field
        {
            public Field(string name)
            {
                // A dot wins over a slash, so "a.b/c" gives alias "a" and name "b/c". Only the
                // first two parts are kept: "x.y.z" gives alias "x", name "y".
                if (name.Contains("."))
                {
                    var parts = name.Split('.');
                    TableOrViewAlias = parts[0];
                    Name = parts[1];
                }
                else if (name.Contains("/"))
                {
                    var parts = name.Split('/');
                    TableOrViewAlias = parts[0];
                    Name = parts[1];
                    IsAssociatedTable = true;
                }
                else
                {
                    Name = name;
                }
            }

            /// <summary>
            /// Postfix always gets a leading space, so an empty postfix still yields " ".
            /// </summary>
            public Field(string name, string path, string postfix = "")
                : this(name)
            {
                Path = path;
                Postfix = " " + postfix;
            }

            public Field(Datamodel.Column column, string path, string postfix = "")
                : this(column.Name, path, postfix)
            {
                Column = column;
                DbType = column.Database.DbType;
                // For a foreign-key path the alias is the target table plus the path with dots
                // removed, e.g. target "User" and path "modifiedby.login" give
                // "Usermodifiedbylogin". Distinct paths therefore get distinct join aliases.
                if(IsFKPath)
                {
                    TableOrViewAlias = Column.Database.ForeignKeyTo + Path.Replace(".", "");
                }
            }

            public string Name { get; }
            public string TableOrViewAlias { get; } = "ent";
            public string Path { get; }
            public string Postfix { get; }
            public bool IsAssociatedTable { get; } = false;
            /// <summary>
            /// True only when a path exists and the column is not a foreign key; IsFKPath covers
            /// the opposite case, so the two are never both true.
            /// </summary>
            public bool IsJson { get => !String.IsNullOrEmpty(Path) && string.IsNullOrEmpty(Column?.Database.ForeignKeyTo); } // No path is for books.json, still store in jsonb column
            public Datamodel.Column Column { get; }
            public bool IsFKPath { get => !string.IsNullOrEmpty(Path) && !string.IsNullOrEmpty(Column?.Database.ForeignKeyTo); }
            public bool IsFKJsonPath { get => IsFKPath && Path.Contains("."); }
            public DbType DbType { get; set; } = DbType.AnsiString;

            public override string ToString()
            {
                return TableOrViewAlias + "." + Name + "." + Path + Postfix;
            }
        }

        public class FieldParameter
        {
            public string Name { get; set; }
            public DbType DbType { get; set; }
        }

        public class Filter
        {
            public const string OP_EQUALS = "eq";
            public const string OP_NOT_EQUALS = "ne";
            public const string OP_GREATER_THAN = "gt";
            public const string OP_GREATER_THAN_OR_EQUAL = "ge";
            public const string OP_LESS_THAN = "lt";
            public const string OP_LESS_THAN_OR_EQUAL = "le";
            public const string OP_IN = "in";
            public const string OP_NOT_IN = "not_in";
            public const string OP_CONTAINS = "contains";
            public const string OP_STARTS_WITH = "startswith";
            public const string OP_ENDS_WITH = "endswith";
            public const string OP_NOT_NULL = "isnotnull";
            public const string OP_NULL = "isnull";
            public const string OP_NOT_EMPTY = "isnotempty";
            public const string OP_EMPTY = "isempty";
            public const string LROP_AND = "AND";
            public const string LROP_OR = "OR";

            public Filter(Field field, string @operator)
            {
                // Only leaf filters need a field; the Left/Right constructor leaves Field null.
                Field = field ?? throw new ArgumentException("field cannot be empty");
                Operator = @operator;
            }
            public Filter(Field field, string @operator, string value)
                : this(field, @operator)
            {
                Value = value;
            }
            public Filter(Field field, string @operator, List<string> values)
                : this(field, @operator)
            {
                Values = values;
            }
            /// <summary>
            /// Combining node: Field, Operator and Value stay null, and only Left, LROperator and
            /// Right are set.
            /// </summary>
            public Filter(Filter left, string @operator, Filter right)
            {
                Left = left;
                LROperator = @operator;
                Right = right;
            }

            public Field Field { get; private set; }

            public string Operator { get; private set; }

            public string Value { get; private set; }

            public List<string> Values { get; private set; }

            public Filter Left { get; private set; }

            public string LROperator { get; private set; }

            public Filter Right { get; private set; }

            public SubQuery SubQuery { get; set; }
        }
        public class Join
        {
            public Join(string tableOrViewName, string alias, string constraint, bool left = false, List<object> constraintParameters = null)
            {
                TableOrViewName = tableOrViewName;
                Alias = alias;
                Constraint = constraint;
                Left = left;
                if (constraintParameters != null)
                {
                    ConstraintParameters = constraintParameters;
                }
            }

            public string TableOrViewName { get; private set; }
            public string Alias { get; private set; }
            public string Constraint { get; set; }
            public bool Left { get; set; }

            public List<object> ConstraintParameters { get; private set; } = new List<object>();
        }
        public class Sorting
        {
            public enum Dir
            {
                ASC,
                DESC
            }

            public Field Field { get; set; }
            public Dir Direction { get; set; } = Dir.ASC;
        }
        public List<Join> Joins { get; private set; } = new List<Join>();

        public QueryDefinition()
        {
        }
        public void Validate()
        {
            ValidateFieldNames();
        }

        /// <summary>
        /// Adds the given join to the queryDefition.
        /// </summary>
        /// <param name="join"></param>
        public void AddJoin(Join join)
        {
            // there may be multiple filters referring to the same table/view, e.g. defect.test or test.modifiedby asking for the same name
            // check if the given join has already been added
            var existed = Joins.FirstOrDefault(j => j.TableOrViewName == join.TableOrViewName && j.Alias == join.Alias);

            // if there is only one, it's ok
            if (existed != null)
            {
                // check constraint value, if it is same we can skip adding another one
                if (existed.Constraint == join.Constraint)
                    return;

                // if there is a duplicate constraint value then we need to seperate the two with an AND
                existed.Constraint += " AND " + join.Constraint;

                // if either join is LEFT then make both LEFT joins
                if (join.Left && !existed.Left)
                {
                    // Once a join is LEFT it stays LEFT; a later inner join never turns it back.
                    existed.Left = join.Left;
                }
                existed.ConstraintParameters.AddRange(join.ConstraintParameters);
            }
            else
            {
                Joins.Add(join);
            }
        }

        public void AddSorting(Sorting sorting)
        {
            // Sorting on a foreign-key path needs the target table joined under the field's alias;
            // a LEFT join keeps rows whose key is null.
            if (sorting.Field != null && sorting.Field.IsFKPath)
            {
                var tbl = this.Model.FindTable(sorting.Field.Column.Database.ForeignKeyTo);
                AddJoin(new Join(tbl.FullName, sorting.Field.TableOrViewAlias, sorting.Field.TableOrViewAlias + ".ID = ent." + sorting.Field.Column.Name, true));
            }
            Sortings.Add(sorting);
        }

        /// <summary>
        /// Joins filter to others with an OR statement
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="op"></param>
        public void AddFilter(Filter filter, string op = "OR")
        {
            // if "field" is a reference to an associated table
            // then we need an extra join to END the condition
            // e.g where (ART.modelID = ent.ID)
            if (filter.Field != null && filter.Field.IsAssociatedTable)
            {
                // lookup the table by name
                var table = Model.FindTable(filter.Field.TableOrViewAlias);
                // Only tables inheriting from AssociatedRecord get this join, and only when a
                // master-ID column points at this view; otherwise no join is added.
                if (table.ClassInheritsFrom == "AssociatedRecord")
                {
                    // find the column that references the master, id / modelid etc
                    var col = table.Columns.FirstOrDefault(c => c.Database.ForeignKeyTo == View.Name && c.Database.IsMasterID);
                    // join the associated table to the entity we are trying to fetch using the FK 
                    if (col != null)
                    {
                        var constraint = filter.Field.TableOrViewAlias + "." + col.Name + " = ent.ID";
                        // RoleAccessMatrix is an exception to the rule
                        if (table.Name == "RoleAccessMatrix")
                        {
                            constraint = "(" + constraint + " OR " + filter.Field.TableOrViewAlias + ".departmentID = ent.departmentID)";
                        }
                        // Added through AddJoin, so a second filter on the same associated alias
                        // reuses the join.
                        AddJoin(new Join(table.FullName, filter.Field.TableOrViewAlias, constraint, true));
                    }
                }
            }
            // if the filter has a path and a foreignkey to value e.g (test.modifiedby.login)
            // then do an extra join to the table/column to complete the where condition 
            // e.g where (test.modifiedby.login ilike %eadams%)
            if (filter.Field != null && filter.Field.IsFKPath )
            {
                var table = Model.FindTable(filter.Field.Column.Database.ForeignKeyTo);
                AddJoin(new Join(table.FullName, filter.Field.TableOrViewAlias, filter.Field.TableOrViewAlias + ".ID = ent." + filter.Field.Column.Name, true));
            }
            if (FilterExpression == null)
            {
                FilterExpression = filter;
                return;
            }
            FilterExpression = new Filter(FilterExpression, op, filter);
        }

        /// <summary>
        /// Searches entity class/view columns and returns a new QueryDefinition.Field instance.
        /// </summary>
        /// <param name="field"></param>
        /// <param name="postfix"></param>
        /// <returns></returns>
        public Field GetField(string field, string postfix = "")
        {
            Datamodel.Column col;
            #region "fetch3" fk column e.g. test
            // "column.rest" becomes a field on the matching view column with the rest as its path.
            // When no column matches, it falls through and is finally split by the Field
            // constructor.
            if (field.Contains(".") && !field.Contains("/"))
            {
                var parts = field.Split('.');
                var column = View.Columns.FirstOrDefault(c => c.Name.Equals(parts[0], StringComparison.OrdinalIgnoreCase));
                if (column != null)
                {
                    return new Field(column, string.Join('.', parts.Skip(1)), postfix);
                }
            }
            #endregion
            #region associated records AR
            // e.g. "point/bearing"
            if (field.Contains("/"))
            {
                var parts = field.Split('/');
                // "point/bearing" also matches a column named "pointID". The slash-joined rest
                // becomes a dot path.
                var column = View.Columns.FirstOrDefault(c => c.Name.Equals(parts[0], StringComparison.OrdinalIgnoreCase) || c.Name.Equals(parts[0] + "ID", StringComparison.OrdinalIgnoreCase));
                if (column != null)
                {
                    return new Field(column, string.Join('.', parts.Skip(1)), postfix);
                }
            }
            #endregion
            #region fetch5 fields/JSON  e.g book.key
            col = View.Columns.FirstOrDefault(c => c.Name.Equals(field, StringComparison.OrdinalIgnoreCase));
            if (col != null)
            {
                // may have an ForeignkeyTo
                return new Field(col, null, postfix);
            }

            #endregion
            // Normal column, non-fk  e.g. description
            return new Field(field, null, postfix);
        }

        /// <summary>
        /// Scrubs the value to take the entity class/view column value into account.
        /// </summary>
        /// <param name="field"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string GetValue(Field field, string value)
        {
            // The lookup uses only Name, so for a path field it hits the base column's type.
            var col = View.Columns.FirstOrDefault(c => c.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            if (col != null)
            {
                if (col.Database.Type == "DATE" || col.Database.Type == "DATETIME" || col.Database.Type == "DATETIME2")
                {
                    // DateTime.Parse uses the current culture and throws on text it cannot read.
                    var date = DateTime.Parse(value);
                    var format = "yyyy'-'MM'-'dd HH':'mm':'ss";
                    if (col.Database.Type != "DATETIME2")
                    {
                        // DATE and DATETIME keep only the day, e.g. 2020-05-17 14:30:00 becomes
                        // "2020-05-17 00:00:00". Only DATETIME2 keeps the time of day.
                        format = format.Replace("HH':'mm':'ss", "00':'00':'00");
                    }

                    return date.ToString(format);
                }
            }
            return value;
        }

        /// <summary>
        /// Scrubs the value to take the entity class/view column value into account.
        /// </summary>
        /// <param name="field"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string GetValue(Field field, JToken value)
        {
            var col = View.Columns.FirstOrDefault(c => c.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            if (col != null)
            {
                // Only tokens Json.NET already parsed as dates are reformatted; date strings pass
                // through ToString unchanged.
                if ((col.Database.Type == "DATE" || col.Database.Type == "DATETIME" || col.Database.Type == "DATETIME2")
                    && value.Type == JTokenType.Date)
                {
                    var date = value.Value<DateTime>();
                    var format = "yyyy'-'MM'-'dd HH':'mm':'ss";
                    if (col.Database.Type != "DATETIME2")
                    {
                        format = format.Replace("HH':'mm':'ss", "00':'00':'00");
                    }

                    return date.ToString(format);
                }
            }

            return value.ToString();
        }
        public Sorting ParseJSONSorting(JObject sorting)
        {
            var direction = sorting.Value<string>("direction");
            Sorting.Dir dir = Sorting.Dir.ASC;
            // Anything other than "desc", in any case, sorts ascending.
            if (!String.IsNullOrEmpty(direction) && direction.Equals("desc", StringComparison.InvariantCultureIgnoreCase))
            {
                dir = Sorting.Dir.DESC;
            }
            return new Sorting() { Field = GetField(sorting.Value<string>("field")), Direction = dir };
        }

        /// <summary>
        /// Priority order: "in" (only with a scope), then "values", then "subQuery", then "value".
        /// The op defaults to "eq".
        /// </summary>
        public Filter ParseJSONFilter(JObject filter, DatasetQueryScope scope = null)
        {
            var field = GetField(filter.Value<string>("field"));
            Filter fil = null;
            var op = "eq";
            if (filter["op"] != null)
            {
                op = filter.Value<string>("op");
            }
            if (filter["in"] != null && scope != null)
            {
                op = "in";
                var lookup = scope.ProcessArrayLookup(filter["in"].Value<string>());
                fil = new Filter(field, op, lookup);
            }
            else if (filter["values"] != null)
            {
                // Any op other than in/not_in is forced to "in" when a value list is given.
                if (!op.Equals("in", StringComparison.OrdinalIgnoreCase) && !op.Equals("not_in", StringComparison.OrdinalIgnoreCase))
                {
                    op = "in";
                }

                var values = filter["values"].Select(v => v.Value<string>()).Select(v => scope != null ? scope.ProcessLookup(v) : v).ToList();
                fil = new Filter(field, op, values);
            }
            else if (filter["subQuery"] != null)
            {
                fil = SubQueryHandler(filter, field, op, scope);
            }
            else
            {
                var value = filter["value"] != null && filter["value"].Type != JTokenType.Null ? filter["value"].ToString() : null;
                if (string.IsNullOrEmpty(value))
                {
                    // A missing, null or empty value keeps the op with a null or empty Value, as
                    // operators like isnull need.
                    fil = new Filter(field, op, value);
                }
                else if (scope != null && value[0] == '$') // Lookup
                {
                    if (scope.LookupEntity(value) == null) // No value found when we tried to do lookup
                    {
                        // A lookup that finds nothing becomes the "LOOKUP_NULL" operator, which is
                        // not one of the OP_ constants.
                        fil = new Filter(field, "LOOKUP_NULL");
                    }
                    else
                    {
                        fil = new Filter(field, op, scope.ProcessLookup(value));
                    }
                }
                else
                {
                    // The raw token is passed on so that JSON dates keep their type for GetValue.
                    fil = new Filter(field, op, GetValue(field, filter["value"]));
                }
            }

            return fil;
        }

        /// <summary>
        /// The subQuery object holds an "eClass" name plus array properties; each inner array is
        /// one group of filters, stored in order.
        /// </summary>
        private Filter SubQueryHandler(JObject filter, Field field, string op, DatasetQueryScope scope = null)
        {
            // filter :
            //  [{ "op": "eq", "field": "id", "value": "" },
            //{
            //    "JoinOp": "AND",
            //    "subQuery": [{ "$id": "12", "eClass": "EquipmentInstance" }, [[
            //    {
            //        "op": "eq",
            //        "field": "OwnerGUID",
            var filterFinal = new Filter(field, op);
            SubQuery subQuery = new SubQuery();

            var subQueryFilters = new List<Filter[]>();
            // Get subQuery parts
            foreach (JToken item in filter["subQuery"])
            {
                var prop = (JProperty)item;
                // The name check is case-sensitive, so "eclass" is treated as a filter property
                // instead.
                if (prop.Name.Equals("eClass"))
                {
                    var eClass = Model.FindTable(prop.Value.ToString());
                    // The associated table must have a master-ID column pointing at this view, or
                    // the request is rejected.
                    if (!eClass.Columns.Any(x => x.Database.IsMasterID && x.Database.ForeignKeyTo.Equals(View.Name)))
                    {
                        throw new UserMessageException(ErrorCode.INPUT_INVALID, "The Filter supplied doesn't make sense please verify the content", "SubQuery failed validation via Master Lookup associated record doesn't contain the master's FK");
                    }
                    subQuery.EClass = eClass;
                }
                else if (prop.Value is JArray)
                {
                    var filters = prop.Value.ToList();
                    foreach (var eclassFilters in filters)
                    {
                        var subFilters = new List<Filter>();
                        foreach (JObject associatedFilter in eclassFilters)
                        {
                            subFilters.Add(ParseJSONFilter(associatedFilter, scope));
                        }
                        subQueryFilters.Add(subFilters.ToArray());
                    }
                }
            }

            subQuery.Filters = subQueryFilters.AsEnumerable();

            filterFinal.SubQuery = subQuery;
            return filterFinal;
        }

        /// <summary>
        /// Verifies that the sorting and filter columns exist in the entity class/view
        /// </summary>
        private void ValidateFieldNames()
        {
            ValidateFilter(FilterExpression);

            foreach (var sorting in Sortings)
            {
                if (!ValidateField(sorting.Field))
                {
                    throw new UserMessageException(string.Format("The field '{0}' was not found in the view '{1}'.", sorting.Field, View.Name), "");
                }
            }
        }
        private void ValidateFilter(Filter filter)
        {
            if (filter == null)
                return;

            // Both sides of a combined filter are followed. Leaf filters are checked against view
            // columns or a join alias.
            if (filter.Left != null || filter.Right != null)
            {
                ValidateFilter(filter.Left);
                ValidateFilter(filter.Right);
            }
            else
            {
                // Fields reached through a join alias pass even if the view lacks them.
                if (!ValidateField(filter.Field) && !Joins.Any(j => j.Alias.Equals(filter.Field.TableOrViewAlias, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new UserMessageException(string.Format("The field '{0}' was not found in the view '{1}'.", filter.Field, View.Name), "");
                }
            }
        }

        /// <summary>
        /// Only the bare Name is checked; the alias and path are ignored.
        /// </summary>
        private bool ValidateField(Field field)
        {
            return DbExtensions.ContainsName(View.Columns, field.Name);
        }
    }

}
