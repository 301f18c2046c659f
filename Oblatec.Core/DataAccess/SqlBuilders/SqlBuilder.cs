/*
 * Turns a query definition into SQL text plus a parameter list with row-level security applied,
 * and builds delete statements with an optional audit copy. Each public Generate call first stores
 * the query, parameter list and indexed-parameter flag in fields, which the private helpers and
 * WhereBuilder then read and append to, so an instance holds one call's state at a time. The
 * shared core wraps the view in acl, ent and accessTypes CTEs built with RlsBuilder, then selects
 * from ent with an access-type column and an access filter. Subclasses supply the dialect-specific
 * paging, JSON field, null replacement and audit insert text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using static Oblatec.Core.DataAccess.Queries.QueryDefinition;

namespace Oblatec.Core.DataAccess.SqlBuilders
{
    /// <summary>
    /// Subclasses provide the four dialect-specific pieces below; all other SQL text is shared.
    /// </summary>
    public abstract class SqlBuilder
    {
        protected readonly ICurrentUserAccessor _currentUserAccessor;
        protected readonly Datamodel _model;
        /// <summary>
        /// When true, placeholders are written as {n}, where n is the value's position in
        /// _parameters, and no name entries are added; see AddParameter.
        /// </summary>
        protected bool _useIndexedParameters;

        protected QueryDefinition _query;
        /// <summary>
        /// Parameters of the current call; AddParameter adds name/value pairs here in named mode
        /// and numbers names from that pairing.
        /// </summary>
        protected List<object> _parameters;

        protected SqlBuilder(ICurrentUserAccessor currentUserAccessor, Datamodel model)
        {
            _currentUserAccessor = currentUserAccessor;
            _model = model;
        }

        protected abstract string GeneratePaging(int fetch, int offset);

        protected abstract string ReplaceJSON(Field field);

        protected abstract string ReplaceNull(string field, string replacementValue, bool isString = true);

        protected abstract string InsertDeleteAuditEvent(string tableName, string columns);

        /// <summary>
        /// JSON fields go through the dialect's ReplaceJSON, FK-path fields use their Path after
        /// the alias, and other fields their Name; the Postfix is appended in every case. E.g.
        /// alias ent, name Title and an empty postfix give ent.Title.
        /// </summary>
        public string GetField(Field field)
        {
            if (field.IsJson)
            {
                return ReplaceJSON(field) + field.Postfix ;
            }
            if (field.IsFKPath)
            {
                return field.TableOrViewAlias + "." + field.Path + field.Postfix;
            }
            return field.TableOrViewAlias + '.' + field.Name + field.Postfix;
        }

        /// <summary>
        /// Hook for subclasses to change a value for a given field; the base returns it unchanged.
        /// </summary>
        public virtual string GetValue(Field field, string value)
        {
            return value;
        }

        public (string, List<object>) GenerateCount(QueryDefinition query, List<object> parameters = null, bool useIndexedParameters = false)
        {
            _query = query;
            _parameters = parameters ?? new List<object>();
            _useIndexedParameters = useIndexedParameters;

            // Rows are counted whole, so views without an ID column count too; only a distinct count
            // reads DistinctColumn.
            var select = _query.IsDistinct ? "SELECT COUNT(DISTINCT " + GetField(_query.DistinctColumn) + ")" : "SELECT COUNT(*)";

            // The count flag leaves out the AccessType column, so only the count is selected.
            var sql = GenerateFromJoinWhere(select, true);

            return (sql, _parameters);
        }

        /// <summary>
        /// Uses no query state; the table is looked up by entity class, and the row is matched on
        /// its id column.
        /// </summary>
        public (string, List<object>) GenerateDelete(object id, string entityClass)
        {
            var table = _model.FindTable(entityClass);

            // If audit is enabled, we first select the source row and put it into the AuditEvent table
            // We need to do this as a multi-statement SQL, and so each SQL on its own line so they can be split client side
            // The copy records the deletion in the Modified columns, which only updateable tables
            // have.
            var sql = new StringBuilder();
            if (table.DoAudit && table.IsUpdateable)
            {
                var columnList =
                    string.Join(", ", table.Columns.Where(c => !c.Name.StartsWith("Modified")).Select(c => c.Name));

                sql.AppendLine(InsertDeleteAuditEvent(table.FullName, columnList));
                sql.AppendLine("SQL_STATEMENT_SEPARATOR");
            }

            // Both statements end with a separator line, even when only the DELETE is produced.
            sql.AppendLine($"DELETE FROM {table.FullName} WHERE id = @DeleteID");
            sql.AppendLine("SQL_STATEMENT_SEPARATOR");

            var statement = sql.ToString();

            // The list alternates names and values: @DeletedBy with the current user's ID, then
            // @DeleteID with the row key. The DELETE text itself references only @DeleteID.
            List<object> parameters = new List<object>();
            
            // Add normal object interface items and system stuff
            parameters.Add("@DeletedBy");
            parameters.Add(_currentUserAccessor.CurrentUser.ID);
            parameters.Add("@DeleteID");

            parameters.Add(id);

            return (statement, parameters);
        }

        public (string, List<object>) GenerateResult(QueryDefinition query, List<object> parameters = null, bool useIndexedParameters = false)
        {
            _query = query;
            _parameters = parameters ?? new List<object>();
            _useIndexedParameters = useIndexedParameters;

            var select = GenerateSelect();
            var sql = new StringBuilder(GenerateFromJoinWhere(select));
            if (_query.Sortings.Any())
            {
                sql.AppendLine(GenerateOrderBy());
            }
            // Fetch and Offset both zero means no paging. Paging without sortings gets ORDER BY 1
            // so the paging clause still follows an ordering.
            if (_query.Offset != 0 || _query.Fetch != 0)
            {
                if (!_query.Sortings.Any())
                {
                    sql.AppendLine("ORDER BY 1");
                }
                sql.AppendLine(GeneratePaging());
            }

            return (sql.ToString(), _parameters);
        }

        private string GeneratePaging()
        {
            return GeneratePaging(_query.Fetch, _query.Offset);
        }

        /// <summary>
        /// Finds the key used to match ent rows to accessTypes: a column named ID in any case, else
        /// the column marked as master ID, else the first column; First throws if the view has no
        /// columns.
        /// </summary>
        private string PrimaryKeyName()
        {
            var pk = _query.View.Columns.FirstOrDefault(c => c.Name.ToUpperInvariant() == "ID") ??
                     _query.View.Columns.FirstOrDefault(c => c.Database.IsMasterID) ??
                     _query.View.Columns.First();
            return pk.Name;
        }

        private string GenerateWhereClause()
        {
            // WhereBuilder receives the shared parameter list, the parameter mode and this
            // builder.
            return new WhereBuilder(_query.FilterExpression, _parameters, _useIndexedParameters, this).GetSql();
        }

        private string GenerateOrderBy()
        {
            // Each sorting renders as its field, with DESC added for descending; ascending adds
            // nothing, so the database default applies.
            var orderBy = string.Join(", ",
                _query.Sortings.Select(x => GetField(x.Field) + (x.Direction == Sorting.Dir.DESC ? " DESC" : "")));

            if (string.IsNullOrEmpty(orderBy))
            {
                orderBy = "1";
            }
            var sql = "ORDER BY " + orderBy;
            return sql;
        }

        private string GenerateSelect()
        {
            string fields = null;

            if (_query.Columns.Any())
            {
                fields = string.Join(", ", _query.Columns.Select(GetField));
            }
            else
            {
                var columns = _query.View.Columns;

                // With redacted rows included, each column not marked always visible becomes NULL
                // unless accessTypes holds a non-None entry for the row's key, and keeps its name
                // through AS.
                if (_query.IncludeRedacted)
                {
                    fields = string.Join(", ",
                        columns.Select(x => x.IsAlwaysVisible
                            ? "ent." + x.Name
                            : "CASE WHEN EXISTS(SELECT * FROM accessTypes WHERE accessType <> 'None' AND ID = ent." + PrimaryKeyName() + ") THEN ent." +
                                x.Name + " ELSE NULL END AS " + x.Name));
                }
                else
                {
                    fields = string.Join(", ", columns.Select(x => "ent." + x.Name));
                }
            }

            if (_query.IncludeEClassColumn)
            {
                // The view name is emitted as a quoted literal ahead of the other columns, e.g.
                // view Person gives 'Person' AS EClass, ...
                fields = $"'{_query.View.Name}' AS EClass, " + fields;
            }

            if (_query.IsDistinct)
            {
                // DISTINCT is prefixed last so it also precedes the EClass literal.
                fields = "DISTINCT " + fields;
            }

            var sql = $@"SELECT {fields}";
            return sql;
        }

        private string GenerateFrom()
        {
            var sql = $@"FROM {_query.View.FullName} ent";
            return sql;
        }

        /// <summary>
        /// Builds everything around the caller's select head: acl unions RlsBuilder's ACL parts,
        /// ent holds the view rows narrowed by xref joins, custom joins and filters, and
        /// accessTypes pairs each ent key with every ACL entry whose RLS condition it meets. The
        /// select then runs against ent, with an access-type column unless counting.
        /// </summary>
        private string GenerateFromJoinWhere(string select, bool count = false)
        {
            var sql = new StringBuilder();

            var rlsBuilder = new RlsBuilder(_query, _parameters, _model, _currentUserAccessor.CurrentUser);

            sql.AppendLine("WITH acl AS (");
            sql.AppendLine(string.Join(" UNION ", rlsBuilder.GetACL()));

            sql.AppendLine("), ent AS (");
            sql.AppendLine("SELECT ent.*");
            sql.AppendLine(GenerateFrom());

            // Xref criteria are gathered separately so they can be ANDed with the other WHERE
            // parts; the xref joins match on the ent ID column.
            var xrefCriteria = new StringBuilder();
            if (!string.IsNullOrEmpty(_query.XRefFromID))
            {
                sql.AppendLine($"JOIN Core_XRef AS xref ON xref.ToID = ent.ID");
                xrefCriteria.Append($"xref.FromID = ");
                AddParameter("XRefFromID", _query.XRefFromID, xrefCriteria, DbType.AnsiString);
            }
            if (!string.IsNullOrEmpty(_query.XRefToID))
            {
                sql.AppendLine($"JOIN Core_XRef AS xref ON xref.FromID = ent.ID");
                xrefCriteria.Append("xref.ToID = ");
                AddParameter("XRefToID", _query.XRefToID, xrefCriteria, DbType.AnsiString);
            }
            if (!string.IsNullOrEmpty(_query.XRefType))
            {
                xrefCriteria.Append(" AND xref.Type = ");
                AddParameter("XRefType", _query.XRefType, xrefCriteria, DbType.AnsiString);
            }

            string customJoin = GenerateCustomJoin();

            if (!string.IsNullOrEmpty(customJoin))
            {
                sql.AppendLine(customJoin);
            }

            string whereClause = null;
            if (_query.FilterExpression != null)
            {
                whereClause = GenerateWhereClause();
            }

            // Empty parts are dropped, so WHERE appears only when at least one of filter, xref
            // criteria and custom where has text.
            var whereClauses = new List<string>() { whereClause, xrefCriteria.ToString(), _query.CustomWhere };

            if (whereClauses.Any(x => !string.IsNullOrEmpty(x)))
            {
                sql.AppendLine("WHERE " + string.Join(" AND ", whereClauses.Where(x => !string.IsNullOrEmpty(x))));
            }

            var pkName = PrimaryKeyName();

            // acl is cross-joined with ent, or with ent plus RlsBuilder's reference join, so one
            // ent key can appear with several access types.
            sql.AppendLine($"), accessTypes AS (SELECT acl.AccessType, ent.{pkName} AS ID FROM acl,");
            if (!string.IsNullOrEmpty(rlsBuilder.GetRefJoin()))
            {
                sql.AppendLine($"(ent {rlsBuilder.GetRefJoin()})");
            }
            else
            {
                sql.AppendLine("ent");
            }

            // Each RLS condition is wrapped in parentheses before the ORs, so conditions with
            // their own AND/OR stay intact.
            sql.AppendLine("WHERE (" + string.Join(") OR (", rlsBuilder.GetConditions()) + ")");
            sql.AppendLine(")");

            bool rlsViaView = _query.View is Table == false;

            sql.AppendLine(select);

            if (!count)
            {
                // Only non-table views with read scope All skip the per-row lookup and report Read
                // for every row.
                if (rlsViaView && _query.View.ReadAccessScope == "All")
                {
                    sql.AppendLine(", 'Read' AS AccessType");
                }
                else
                {
                    // Write or Admin ranks above Read, so a row with both reports Write; a row
                    // with no matching entry reports None.
                    sql.AppendLine($@",
CASE
    WHEN EXISTS(SELECT * FROM accessTypes WHERE AccessType IN ('Write', 'Admin') AND ID = ent.{pkName}) THEN 'Write'
    WHEN EXISTS(SELECT * FROM accessTypes WHERE AccessType = 'Read' AND ID = ent.{pkName}) THEN 'Read'
    ELSE 'None'
END AS AccessType");
                }
            }

            sql.AppendLine("FROM ent");
            bool requiresWhere = false;
            // The custom join has to be repeated here because its aliases are only in scope inside
            // the ent CTE, and any filters that use them must then be applied again. The xref
            // criteria are not: the xref alias is joined inside the ent CTE only.
            if (!string.IsNullOrEmpty(customJoin))
            {
                sql.AppendLine(customJoin);

                var outerClauses = new List<string>() { whereClause, _query.CustomWhere };
                if (outerClauses.Any(x => !string.IsNullOrEmpty(x)))
                {
                    requiresWhere = true;
                    sql.AppendLine("WHERE " + string.Join(" AND ", outerClauses.Where(x => !string.IsNullOrEmpty(x))));
                }
            }

            // Unless redacted rows are wanted or the view's read scope is All, rows without a
            // non-None access entry are dropped; requiresWhere picks AND over WHERE when the
            // custom-join filter has already opened the clause.
            if (!_query.IncludeRedacted &&
                _query.View.ReadAccessScope != "All")
            {
                if (requiresWhere)
                {
                    sql.AppendLine("AND ");
                }
                else
                {
                    sql.AppendLine("WHERE ");
                }

                sql.Append($"EXISTS(SELECT * FROM accessTypes at WHERE at.ID = ent.{pkName} AND at.AccessType <> 'None')");
            }

            return sql.ToString();
        }

        /// <summary>
        /// Each join becomes JOIN name AS alias ON constraint, prefixed with LEFT when flagged. Its
        /// constraint parameters are appended to the shared list as given; GenerateFromJoinWhere
        /// calls this once and reuses the text in both places, so they are added only once.
        /// </summary>
        private string GenerateCustomJoin()
        {
            var sb = new StringBuilder();
            if (_query.Joins.Any())
            {
                foreach (Join item in _query.Joins)
                {
                    string join = "JOIN " + item.TableOrViewName + " AS " + item.Alias + " ON " + item.Constraint;
                    if (item.Left)
                    {
                        join = "LEFT " + join;
                    }

                    if (item.ConstraintParameters != null)
                    {
                        _parameters.AddRange(item.ConstraintParameters);
                    }

                    sb.AppendLine(join);
                }
            }

            return sb.ToString();
        }

        void AddParameter(string name, string value, StringBuilder sql, DbType dbType)
        {
            var index = _parameters.Count;

            if (_useIndexedParameters)
            {
                sql.Append("{" + index + "}");
            }
            else
            {
                if (index > 0) index /= 2;
                sql.Append($"@{name}{index}");
                var param = new FieldParameter()
                {
                    Name = $"@{name}{index}",
                    DbType = dbType
                };

                _parameters.Add(param);
            }

            _parameters.Add(value);
        }
    }
}
