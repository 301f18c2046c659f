/*
 * Translates a Filter tree into the text of a SQL WHERE condition plus a flat list of values to
 * bind. The constructor does all the work at once, after which GetSql and GetParameters only
 * return the results. Branch nodes recurse into parenthesized pairs joined by their LROperator.
 * Leaf nodes map their Operator to a SQL fragment and send each value through AddParameter, which
 * writes a placeholder and appends to the shared list. Column and value text come from an optional
 * SqlBuilder, falling back to alias.name and the raw string, and an IN with a sub-query builds
 * nested WhereBuilders that append to the same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static Oblatec.Core.DataAccess.Queries.QueryDefinition;

namespace Oblatec.Core.DataAccess.SqlBuilders
{
    // WhereBuilder builds a Sql-Query for the where clause
    public class WhereBuilder
    {
        Filter _filterExpression;
        string _sql;
        SqlBuilder _sqlBuilder;
        /// <summary>
        /// Holds either bare values or descriptor-value pairs, depending on mode. A list passed by
        /// the caller is appended to rather than replaced, so placeholder numbering continues from
        /// what it already holds.
        /// </summary>
        readonly List<object> _parameters;
        readonly bool _useIndexedParameters;

        public WhereBuilder(Filter filterExpression, List<object> parameters = null, bool useIndexedParameters = false, SqlBuilder sqlBuilder = null)
        {
            _filterExpression = filterExpression;
            _sqlBuilder = sqlBuilder;
            _useIndexedParameters = useIndexedParameters;
            _parameters = parameters ?? new List<object>();
            Generate();
        }
        public string GetSql()
        {
            return _sql;
        }
        public List<object> GetParameters()
        {
            return _parameters;
        }
        void Generate()
        {
            // A null root filter gives an empty string.
            _sql = RecursiveGenerate(_filterExpression, new StringBuilder()).ToString();
        }

        StringBuilder RecursiveGenerate(Filter filter, StringBuilder sql)
        {
            if (filter == null)
            {
                return sql;
            }
            else
            {
                // A node with Left set is a branch, and LROperator is inserted verbatim. Example
                // in named mode, LROperator "AND", leaves A eq 5 and B gt 3: "(t.A = @A0 AND t.B >
                // @B1)", where t is the alias.
                if (filter.Left != null)
                {
                    sql.Append("(");
                    RecursiveGenerate(filter.Left, sql);
                    sql.Append(" " + filter.LROperator + " ");
                    RecursiveGenerate(filter.Right, sql);
                    sql.Append(")");
                } else
                {
                    // Operator names match case-sensitively, and any name not listed throws.
                    // "contains" and "substringof" produce the same LIKE.
                    switch (filter.Operator)
                    {
                        case "eq":
                            AddWhereEquals(filter, sql);
                            break;
                        case "ne":
                            AddWhereNotEquals(filter, sql);
                            break;
                        case "in":
                            AddWhereIn(filter, sql);
                            break;
                        case "not_in":
                            AddWhereNotIn(filter, sql);
                            break;
                        case "startswith":
                            AddWhereStartsWith(filter, sql);
                            break;
                        case "contains":
                        case "substringof":
                            AddWhereContains(filter, sql);
                            break;
                        case "doesnotcontain":
                            AddWhereDoesNotContain(filter, sql);
                            break;
                        case "endswith":
                            AddWhereEndsWith(filter, sql);
                            break;
                        case "gt":
                            AddWhereOp(filter, sql, ">");
                            break;
                        case "ge":
                            AddWhereOp(filter, sql, ">=");
                            break;
                        case "lt":
                            AddWhereOp(filter, sql, "<");
                            break;
                        case "le":
                            AddWhereOp(filter, sql, "<=");
                            break;
                        case "isnull":
                            AddIsNull(filter, sql);
                            break;
                        case "isnotnull":
                            // These null and empty checks bind no parameter.
                            sql.Append(GetField(filter.Field) + " IS NOT NULL");
                            break;
                        case "isempty":
                            sql.Append(GetField(filter.Field) + " = ''");
                            break;
                        case "isnotempty":
                            sql.Append(GetField(filter.Field) + " <> ''");
                            break;
                        case "LOOKUP_NULL":
                            // LOOKUP_NULL becomes a condition that no row meets.
                            sql.Append("0=1");
                            break;
                        default:
                            throw new Exception("The filter operation " + filter.Operator + " is not supported.");
                    }
                }
                return sql;
            }

        }
        void AddIsNull(Filter filter, StringBuilder sql)
        {
            sql.Append(GetField(filter.Field) + " IS NULL");
        }

        void AddWhereOp(Filter filter, StringBuilder sql, string op)
        {
            // The value stays a string here; any conversion is left to GetValue.
            sql.Append(GetField(filter.Field) + " " + op + " ");
            AddParameter(filter.Field, filter.Value, sql);
        }

        void AddWhereIn(Filter filter, StringBuilder sql)
        {
            // A sub-query takes precedence, and Values is then not read.
            if (filter.SubQuery != null)
            {
                BuildSubQuery(filter, sql);

            }
            else if (filter.Values.Any())
            {
                // Nulls and duplicates are removed before placeholders are made, so each distinct
                // value binds exactly once. The parentheses keep "IN ... OR IS NULL" together
                // inside an AND group.
                var values = filter.Values.Where(v => v != null).Distinct().ToList();
                sql.Append("(");
                if (values.Count > 0)
                {
                    sql.Append(GetField(filter.Field) + " IN (");
                    for (var i = 0; i < values.Count; i++)
                    {
                        if (i > 0) sql.Append(", ");
                        AddParameter(filter.Field, values[i], sql, i.ToString());
                    }
                    sql.Append(")");
                }
                // The null check uses the original list. Example, Values [a, null, a] with no
                // earlier parameters: "(t.F IN (@F00) OR t.F IS NULL)"; Values [null] alone gives
                // "(t.F IS NULL)".
                if (filter.Values.Contains(null))
                {
                    if (values.Count > 0) {
                        sql.Append(" OR ");
                    }
                    AddIsNull(filter, sql);
                }
                sql.Append(")");
            } else
            {
                // An empty list matches no rows.
                sql.Append("0=1");
            }
        }

        StringBuilder BuildSubQuery(Filter filter, StringBuilder sql)
        {
            
            int indexOfEClass = 0;

            // EClass needs a column with Database.IsMasterID; its name is both the selected column
            // and the join key.
            string primaryKey = filter.SubQuery.EClass.Columns.FirstOrDefault(x => x.Database.IsMasterID).Name;
            // The IN parenthesis opened here is closed by the WHERE clause built below.
            sql.Append(GetField(filter.Field) + " IN (SELECT DISTINCT el" + indexOfEClass + "." + primaryKey);
            sql.Append(" FROM " + filter.SubQuery.EClass.FullName + " AS el" + (indexOfEClass));

            List<StringBuilder> conditions = new List<StringBuilder>();

            // Each Filter array is one group whose filters are joined with AND, and the group's
            // position k gives its alias elk.
            foreach (Filter[] filterarray in filter.SubQuery.Filters)
            {
                StringBuilder subQuerySqlBuilder = new StringBuilder();
                foreach (Filter filt in filterarray)
                {
                    // The nested builder writes into this builder's parameter list, in the same
                    // form and through the same SqlBuilder, so sub-query values follow the outer
                    // ones in the same order as their placeholders.
                    WhereBuilder builder = new WhereBuilder(filt, _parameters, _useIndexedParameters, _sqlBuilder);

                    // Every "ent." alias in the generated text is replaced with this group's alias;
                    // field and parameter names that hold the letters stay as they are.
                    var filterSql = Regex.Replace(builder._sql, @"\bent\.", "el" + indexOfEClass + ".");

                    if (subQuerySqlBuilder.Length == 0) subQuerySqlBuilder.Append(filterSql);
                    else subQuerySqlBuilder.Append(" AND " + filterSql);

                }
                indexOfEClass++;
                conditions.Add(subQuerySqlBuilder);
            }

            // Group 0 filters el0 in the WHERE clause, and the remaining groups become joins el1,
            // el2 and so on, so numbering restarts at 1.
            indexOfEClass = 1;

            // SubQuery.Filters must hold at least one group, or conditions[0] throws.
            var whereClause = " WHERE " + conditions[0]?.ToString() + ")";
            conditions.Remove(conditions[0]);
           
            var joinClauses = new StringBuilder();
            foreach (var condition in conditions)
            {
                var prevIndex = indexOfEClass - 1;
                // Each join links elk to el(k-1) by key and carries group k's conditions, so a key
                // is selected only when every group is met by some row with that key. Example with
                // two groups: "F IN (SELECT DISTINCT el0.K FROM E AS el0 JOIN E AS el1 ON el1.K =
                // el0.K AND g1 WHERE g0)".
                joinClauses.Append(" JOIN " + filter.SubQuery.EClass.FullName + " AS el" + indexOfEClass + " ON el" + indexOfEClass + "." + primaryKey + " =  el" + prevIndex + "." + primaryKey + " AND " + condition);
                indexOfEClass++;
            }

            // Joins must precede WHERE in SQL, so the text for group 0 is appended last.
            sql.Append(joinClauses);
            sql.Append(whereClause);

            return sql;
        }
        /// <summary>
        /// An empty list gives "1=1", so every row matches. As with IN, a null entry is not bound
        /// but becomes "IS NOT NULL".
        /// </summary>
        void AddWhereNotIn(Filter filter, StringBuilder sql)
        {
            if (filter.Values.Any())
            {
                // Unlike IN, duplicates are kept, so each occurrence gets its own placeholder and
                // value.
                var values = filter.Values.Where(v => v != null).ToList();
                sql.Append("(");
                if (values.Count > 0)
                {
                    sql.Append(GetField(filter.Field) + " NOT IN (");
                    for (var i = 0; i < values.Count; i++)
                    {
                        if (i > 0) sql.Append(", ");
                        AddParameter(filter.Field, values[i], sql, i.ToString());
                    }
                    sql.Append(")");
                }
                if (filter.Values.Contains(null))
                {
                    // AND is used because a row must be outside the list and also non-null.
                    // Example, Values [a, null]: "(t.F NOT IN (@F00) AND t.F IS NOT NULL)".
                    if (values.Count > 0) sql.Append(" AND ");
                    sql.Append(GetField(filter.Field) + " IS NOT NULL");
                }
                sql.Append(")");
            } else
            {
                sql.Append("1=1");
            }
        }
        void AddWhereStartsWith(Filter filter, StringBuilder sql)
        {
            sql.Append(GetField(filter.Field) + " LIKE ");
            // A null Value concatenates as empty, so the pattern is just "%".
            AddParameter(filter.Field, filter.Value + "%", sql);
        }

        void AddWhereContains(Filter filter, StringBuilder sql)
        {
            sql.Append(GetField(filter.Field) + " LIKE ");
            // The value is wrapped as "%value%", so it may match anywhere in the column.
            AddParameter(filter.Field, "%" + filter.Value + "%", sql);
        }

        void AddWhereDoesNotContain(Filter filter, StringBuilder sql)
        {
            sql.Append(GetField(filter.Field) + " NOT LIKE ");
            AddParameter(filter.Field, "%" + filter.Value + "%", sql);
        }

        void AddWhereEndsWith(Filter filter, StringBuilder sql)
        {
            sql.Append(GetField(filter.Field) + " LIKE ");
            AddParameter(filter.Field, "%" + filter.Value, sql);
        }

        void AddWhereEquals(Filter filter, StringBuilder sql)
        {
            // SQL's "= NULL" is never true, so a null value turns into IS NULL instead of a
            // parameter.
            if (filter.Value == null)
            {
                sql.Append(GetField(filter.Field) + " IS NULL");
            }
            else
            {
                sql.Append(GetField(filter.Field) + " = ");
                AddParameter(filter.Field, filter.Value, sql);
            }
        }

        void AddWhereNotEquals(Filter filter, StringBuilder sql)
        {
            // Likewise, ne with a null value becomes IS NOT NULL.
            if (filter.Value == null)
            {
                sql.Append(GetField(filter.Field) + " IS NOT NULL");
            }
            else
            {
                sql.Append(GetField(filter.Field) + " <> ");
                AddParameter(filter.Field, filter.Value, sql);
            }
        }

        void AddParameter(Field field, string value, StringBuilder sql, string additionalIndex = "")
        {
            // The count before adding sets the number used in the placeholder.
            var i = _parameters.Count;

            // Indexed mode appends only the value, so "{i}" is that value's index in the list; for
            // example, three existing values give "{3}".
            if (_useIndexedParameters)
            {
                sql.Append("{" + i + "}");
            }
            else
            {
                // Named mode stores two entries per parameter, descriptor then value, so half the
                // count is the number of earlier parameters. For example, four entries give
                // "@Price2", and with two earlier parameters the first IN item is "@Status02".
                if (i > 0) i = i / 2;
                var name = $"@{field.Name}{additionalIndex}{i}";
                sql.Append(name);
                _parameters.Add(new FieldParameter
                {
                    Name = name,
                    DbType = field.DbType
                });
            }

            // The value goes through GetValue, and in named mode it directly follows its
            // FieldParameter.
            _parameters.Add(GetValue(field, value));
        }

        string GetField(Field field)
        {
            // A SqlBuilder result is used unless it is null; otherwise the column is written as
            // alias.name.
            return _sqlBuilder?.GetField(field) ?? field.TableOrViewAlias + "." + field.Name;
        }

        string GetValue(Field field, string value)
        {
            // Without a SqlBuilder, or when it returns null, the raw string is bound.
            return _sqlBuilder?.GetValue(field, value) ?? value;
        }
    }
}
