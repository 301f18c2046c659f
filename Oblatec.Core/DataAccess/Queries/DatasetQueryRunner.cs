/*
 * Runs a JSON array of query items against the data model, storing each item's result in a
 * dictionary under its entity, alias or collection name, and recursing into nested "queries"
 * arrays for every returned row up to 50 levels deep. Each level gets a DatasetQueryScope that
 * chains its own result dictionary in front of its parent's, so later items and nested queries can
 * refer to earlier results through "$alias.field" references. Items are turned into queries by
 * QueryFromJSON and run through the database adapter, and views with a Status column get a NOT IN
 * status filter unless the item's own filters name those statuses. After the rows are fetched,
 * optional expand names attach files, notes, audit events or associated child rows to each row
 * whose accessType is not "None". The EF context and adapter are created in the constructor and
 * released together by Dispose.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Pluralize.NET.Core;
using Oblatec.Core.Common;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries.Definitions;
using Oblatec.Core.DataAccess.SqlBuilders;
using Oblatec.Core.Utils;

namespace Oblatec.Core.DataAccess.Queries
{
    /// <summary>
    /// JSON-based query runner for datasets, including views, expand,
    /// linking, data population and sub queries - up to 50 levels
    /// </summary>
    public class DatasetQueryRunner : IDisposable
    {
        private readonly OblatecDBContext _db;
        private readonly IDatabaseAdapter _adapter;
        /// <summary>
        /// Looked up once at construction and used as the views for the files and notes expand
        /// queries.
        /// </summary>
        private readonly Datamodel.Table _fileTable;
        private readonly Datamodel.Table _noteTable;
        private readonly Datamodel _model;
        private readonly ILogger<DatasetQueryRunner> _logger;

        public DatasetQueryRunner(IDataAccessManager dam, Datamodel model, ILogger<DatasetQueryRunner> logger = null)
        {
            _model = model;
            _logger = logger;

            // The context and adapter are created here rather than injected, so this instance owns
            // them and must release them through Dispose.
            _db = dam.CreateEFContext();
            _adapter = dam.CreateAdapter();
            _fileTable = _model.FindTable("File");
            _noteTable = _model.FindTable("Note");
        }

        /// <summary>
        /// Starts at level 0 with no parent row and an empty root scope; the returned dictionary
        /// maps each top-level entity, alias or collection name to its result.
        /// </summary>
        public Dictionary<string, object> Execute(JArray queries)
        {
            return ExecuteRecursive(queries, null, 0, new DatasetQueryScope());
        }

        /// <summary>
        /// Levels 0 through 50 run, and an item nested at level 51 throws; each call builds one
        /// result dictionary for its whole query array.
        /// </summary>
        private Dictionary<string, object> ExecuteRecursive(JArray queries, DynamicEntity parent, int level,
            DatasetQueryScope parentScope)
        {
            if (level > 50)
                throw new UserMessageException("Max query nesting levels exceeded");

            var result = new Dictionary<string, object>();
            // The scope holds this result dictionary by reference, so as items run in order each
            // one can resolve the names stored by the items before it, as well as names from
            // enclosing levels.
            var scope = new DatasetQueryScope(result, parentScope);

            // A missing or non-array "queries" value arrives as null and yields an empty result,
            // which still becomes the row's Detail.
            if (queries == null)
                return result;

            // When an item names more than one target, entity wins over alias and alias over
            // collection; an item naming none of them throws below.
            foreach (JObject qItem in queries)
            {
                var sw = Stopwatch.StartNew();
                var eClass = qItem["eClass"]?.Value<string>();
                var view = qItem["view"]?.Value<string>();
                var alias = qItem["alias"]?.Value<string>();
                var collection = qItem["collection"]?.Value<string>();
                var entity = qItem["entity"]?.Value<string>();
                // Only "expand" is matched case-insensitively; the other keys must match case
                // exactly.
                var expand = qItem.GetValue("expand", StringComparison.OrdinalIgnoreCase)?.Values<string>();
                var rows = new List<DynamicEntity>();

                if (!String.IsNullOrWhiteSpace(entity))
                {
                    try
                    {
                        // QueryEntity returns null when no row matches, so an entity may be stored
                        // as null, whereas an alias throws in that case. A null row is not passed
                        // on to sub-queries or expand.
                        var res = QueryEntity(eClass, qItem, scope);
                        if (res != null)
                            rows.Add(res);

                        result[entity] = res;
                    }
                    catch (Exception ex)
                    {
                        throw new UserMessageException("Error populating entity " + entity + ": " + ex.Message);
                    }
                }
                else if (!String.IsNullOrWhiteSpace(alias))
                {
                    // Unlike the entity branch, a failure here is not wrapped, and a missing row
                    // is an error rather than a stored null.
                    DynamicEntity res = QueryEntity(eClass, qItem, scope);
                    if (res == null)
                        throw new UserMessageException("Error populating alias " + alias + ": no entity found");
                    rows.Add(res);

                    result[alias] = rows[0];
                }
                else if (!String.IsNullOrWhiteSpace(collection))
                {
                    try
                    {
                        // Without an eClass the item is run as a plain view query, which skips the
                        // status filter and slicing applied to eClass queries.
                        if (String.IsNullOrWhiteSpace(eClass))
                            rows.AddRange(QueryView(view, qItem, scope));
                        else
                            rows.AddRange(QueryEntities(eClass, qItem, scope));
                    }
                    catch (Exception ex)
                    {
                        // Wraps the original exception as the inner one, whereas the entity branch
                        // passes only its message on.
                        throw new UserMessageException(ex, "Error populating collection " + collection + ": " + ex.Message);
                    }

                    result[collection] = rows;
                }
                else
                {
                    throw new UserMessageException("Please provide either a collection-name or an alias");
                }

                if (qItem["queries"] != null)
                {
                    foreach (var res in rows)
                    {
                        // The category check runs once per row, so an item that returns no rows
                        // never reaches it.
                        var vtab = _model.FindTable(eClass);
                        if (vtab.TableCategory != "PrimaryEntity" && vtab.TableCategory != "ResultEntity")
                            throw new UserMessageException("You can only make sub queries in primary or result entities");

                        // Add writes into this level's own result dictionary, so nested queries
                        // resolve "$parent.field" against the row being expanded; the entry is
                        // replaced before each row's recursion.
                        scope.Add("parent", res);
                        // Each row gets its own nested result dictionary under "Detail", built
                        // with a scope that sees this level's results.
                        res["Detail"] = ExecuteRecursive(qItem["queries"] as JArray, res, level + 1, scope);
                    }
                }

                // Expansion runs after sub queries, so expanded properties are added to rows that
                // already carry their Detail.
                AddExpand(qItem, eClass, rows, expand, scope);

                var message = $"Query took: {sw.ElapsedMilliseconds}ms: \n" + eClass;
                _logger?.LogDebug(message);
            }

            // Removes the "parent" entry that the sub-query loop wrote into this dictionary, so it
            // is not returned as a result.
            if (result.ContainsKey("parent"))
                result.Remove("parent");

            return result;
        }

        private void AddExpand(JObject qItem, string eClass, List<DynamicEntity> currentRowSet,
            IEnumerable<string> allExpand, DatasetQueryScope scope)
        {
            if (allExpand == null || !allExpand.Any())
                return;

            // Rows whose accessType is "None" are neither expanded nor used as lookup IDs; the ID
            // list holds the same filtered rows in the same order.
            var lookups = currentRowSet.Where(r => !r.Value<string>("accessType").Equals("None")).ToArray();
            var lookupIds = lookups.Select(l => l.ID).ToList();

            foreach (var expand in allExpand)
            {
                if (expand.Equals("files", StringComparison.OrdinalIgnoreCase))
                {
                    ExpandFiles(eClass, lookups, lookupIds);
                }
                else if (expand.Equals("notes", StringComparison.OrdinalIgnoreCase))
                {
                    ExpandNotes(eClass, lookups, lookupIds);
                }
                else if (expand.Equals("auditEvents", StringComparison.OrdinalIgnoreCase))
                {
                    ExpandAuditEvents(lookups);
                }
                else
                {
                    // Any name other than files, notes or auditEvents is treated as the plural
                    // name of an associated view.
                    ExpandAssociated(qItem, eClass, scope, lookups, expand);
                }
            }
        }

        private void ExpandAuditEvents(DynamicEntity[] lookups)
        {
            // Runs one EF query per row, matching on the row's EClass and ID.
            foreach (var row in lookups)
                row["auditEvents"] = _db.AuditEvents.Where(e => e.SubjectClass.Equals(row.Value<string>("EClass")) && e.SubjectID.Equals(row.ID)).ToList();
        }

        /// <summary>
        /// The expand name is singularized to find the associated view and pluralized again for the
        /// property name, so "samples" finds view "sample" and stores its rows under "samples".
        /// </summary>
        private void ExpandAssociated(JObject qItem, string eClass, DatasetQueryScope scope, DynamicEntity[] lookups, string expand)
        {
            var pluralizer = new Pluralizer();
            var qFJson = new QueryFromJSON(_model, eClass, qItem, scope);

            var view = pluralizer.Singularize(expand);
            var colName = pluralizer.Pluralize(view);
            var vtab = _model.FindTable(view);

            // Find the master ID column in the associated view
            var viewColumn = vtab.Columns.FirstOrDefault(c => c.Database.IsMasterID);
            // The associated view needs a master-ID column, and if that column declares a
            // foreign-key target it must be the parent query's view.
            if (viewColumn == null ||
                (!String.IsNullOrEmpty(viewColumn.Database.ForeignKeyTo) &&
                !qFJson.View.Name.Equals(viewColumn.Database.ForeignKeyTo, StringComparison.OrdinalIgnoreCase)))
            {
                // If we don't find a master ID column, or one is found but we already have an FK set against another table then we error
                throw new UserMessageException(ErrorCode.INPUT_INVALID, $"expand variable '{expand}' not recognized for eClass '{eClass}'");
            }

            var queryDef = new QueryDefinition()
            {
                View = vtab,
                IncludeRedacted = true,
            };

            // Builds SQL from the parent item's own filters so that only children of parents
            // passing those filters are returned.
            var wb = new WhereBuilder(qFJson.FilterExpression, null, false, _adapter.SqlBuilder);

            var joinCondition = $"assoc.ID = ent.{viewColumn.Name}";
            // The parent view is joined as "assoc", so the parent filter's "ent." references are
            // rewritten to point at it, while "ent" stays the associated view; e.g. "ent.Status =
            // @p0" becomes "assoc.Status = @p0".
            var joinFilter = wb.GetSql().Replace("ent.", "assoc.");

            if (!String.IsNullOrEmpty(joinFilter))
            {
                joinCondition += " AND " + joinFilter;
            }

            queryDef.Joins.Add(new QueryDefinition.Join(qFJson.View.FullName, "assoc", joinCondition, false, wb.GetParameters()));

            // All associated rows for every parent come back in a single query and are grouped in
            // memory below.
            var res = _adapter.ExecuteQueryDefinition(queryDef, false);
            
            // Generate a keyed hash with array values to contain the assocated entities for each parent
            var hash = new Hashtable();
            foreach (var row in res.Rows)
            {
                object masterID = row[viewColumn.Name];
                var ht = hash[masterID] as List<DynamicEntity>;
                
                if (ht == null)
                {
                    ht = new List<DynamicEntity>();
                    hash[masterID] = ht;
                }

                ht.Add(row);
            }

            // Hook up an array of associated entities onto every row in the source data
            foreach (var r in lookups)
            {
                // The lookup uses the row's "id" value as the key, matched against the master-ID
                // values collected above.
                var hashRow = hash[r["id"]];
                if (hashRow != null)
                {
                    r[colName] = hashRow;
                }
                else
                {
                    // Parents with no children get an empty array, so the property is present on
                    // every expanded row.
                    r[colName] = new object[0];
                }
            }
        }

        /// <summary>
        /// Fetches the notes for every lookup row in one query filtered on subjectID among the
        /// lookup IDs and subjectClass equal to eClass, then hands each row the notes whose
        /// subjectID matches its ID.
        /// </summary>
        private void ExpandNotes(string eClass, DynamicEntity[] lookups, List<string> lookupIds)
        {
            var query = new QueryDefinition()
            {
                View = _noteTable,
                IncludeRedacted = true,
                IncludeEClassColumn = false,
                IncludeAccessTypeColumn = false
            };

            query.AddFilter(new QueryDefinition.Filter(new QueryDefinition.Field("subjectID"), "in", lookupIds), "OR");
            query.AddFilter(new QueryDefinition.Filter(new QueryDefinition.Field("subjectClass"), "eq", eClass), "AND");

            var result = _adapter.ExecuteQueryDefinition(query, false);

            foreach (var row in lookups)
                row["notes"] = result.Rows.Where(r => r.Value<string>("subjectID") == row.ID).ToList();
        }

        private void ExpandFiles(string eClass, DynamicEntity[] lookups, List<string> lookupIds)
        {
            // ResultSet files are linked through resultSetID, while other classes use the
            // subjectID and subjectClass pair.
            var isRS = eClass.Equals("ResultSet", StringComparison.OrdinalIgnoreCase);
            var query = new QueryDefinition()
            {
                View = _fileTable,
                IncludeRedacted = true,
                IncludeEClassColumn = false,
                IncludeAccessTypeColumn = false
            };

            if (isRS)
            {
                query.AddFilter(new QueryDefinition.Filter(new QueryDefinition.Field("resultSetID"), "in", lookupIds), "OR");
            }
            else
            {
                query.AddFilter(new QueryDefinition.Filter(new QueryDefinition.Field("subjectID"), "in", lookupIds), "OR");
                query.AddFilter(new QueryDefinition.Filter(new QueryDefinition.Field("subjectClass"), "eq", eClass), "AND");
            }

            var result = _adapter.ExecuteQueryDefinition(query, false);

            foreach (var row in lookups)
                row["files"] = result.Rows.Where(r => r.Value<string>(isRS ? "resultSetID" : "subjectID") == row.ID).ToList();
        }
    

        /// <summary>
        /// Populate a single entity based on the given json query.
        /// The first entity found will be used if multiple found, and no entity will 
        /// return null.
        /// </summary>
        /// <param name="eClass">EClass of the entity</param>
        /// <param name="qItem">Query json definition</param>
        /// <param name="scope">Query scope</param>
        /// <returns></returns>
        private DynamicEntity QueryEntity(string eClass, JObject qItem, DatasetQueryScope scope)
        {
            var qFJson = new QueryFromJSON(_model, eClass, qItem, scope);
            AddStatusExcludeFilter(qFJson, qItem);

            // A "from" reference takes precedence over "to"; either value is resolved through the
            // scope, so "$alias.field" uses an earlier result and any other value is used
            // literally.
            if (qItem["xref"] != null && qItem["xref"]["from"] != null)
            {
                qFJson.XRefFromID = scope.ProcessLookup(qItem["xref"].Value<string>("from"));
                qFJson.XRefType = qItem["xref"].Value<string>("type");
            }
            else if (qItem["xref"] != null && qItem["xref"]["to"] != null)
            {
                qFJson.XRefToID = scope.ProcessLookup(qItem["xref"].Value<string>("to"));
                qFJson.XRefType = qItem["xref"].Value<string>("type");
            }

            var results = _adapter.ExecuteQueryDefinition(qFJson, false);
            return results.Rows.FirstOrDefault();
        }


        /// <summary>
        /// Populate list of entities based on the given json query.
        /// </summary>
        /// <param name="eClass">EClass against which to run the query</param>
        /// <param name="qItem">The query to run</param>
        /// <param name="scope">The current scope (variables etc)</param>
        /// <returns>A list of entities (potentially sliced)</returns>
        private IEnumerable<DynamicEntity> QueryEntities(string eClass, JObject qItem, DatasetQueryScope scope)
        {
            var qFJson = new QueryFromJSON(_model, eClass, qItem, scope);
            AddStatusExcludeFilter(qFJson, qItem);

            var results = _adapter.ExecuteQueryDefinition(qFJson, false);
            var output = results.Rows;

            // Slice operations run after the query and rewrite the named JSON columns of the
            // returned rows in place.
            var operations = qFJson.Operations;

            foreach (var op in operations)
            {
                Slice(op, output);
            }

            return output;
        }

        /// <summary>
        /// Populate list of view entities based on the given json query.
        /// This will directly query the database, and is the same as EClass queries,
        /// except that the eClass column doesn't exist.
        /// </summary>
        /// <param name="view"></param>
        /// <param name="qItem"></param>
        /// <param name="scope"></param>
        /// <returns></returns>
        private IEnumerable<DynamicEntity> QueryView(string view, JObject qItem, DatasetQueryScope scope)
        {
            // Unlike QueryEntities, no status filter is added and no slice operations are applied.
            var qFJson = new QueryFromJSON(_model, view, qItem, scope);
            
            var results = _adapter.ExecuteQueryDefinition(qFJson, false);
            var output = results.Rows;

            return output;
        }

        /// <summary>
        /// Slice a particular row column into a subset of columns and filtered rows
        /// </summary>
        /// <param name="operation"></param>
        /// <param name="rows"></param>
        private void Slice(QueryDefinition.Operation operation, List<DynamicEntity> rows)
        {
            // Each row's field holds a JSON object with "colTitles" and "timeSeries"; it is
            // rebuilt with only the requested columns in the requested order. For example, titles
            // ["t","a","b"] with columns ["b","t"] map b to 2 and t to 0, so sub-row [1,5,9]
            // becomes [9,1].
            if (rows.Count < 1)
                return;

            foreach (var r in rows)
            {
                var ts = (JToken)r[operation.Field.LC()];
                var colTitles = ts["colTitles"];
                var colPositions = new Dictionary<string, int>();
                
                operation.Columns.ForEach((c) =>
                {
                    // If a title appears more than once, the last matching position wins.
                    for (var i = 0; i < colTitles.Count(); i++) if (colTitles[i].ToString() == c) colPositions[c] = i;
                });

                var result = new JObject();
                result["colTitles"] = new JArray(operation.Columns.Select(c => new JValue(c)).ToArray());

                var ja = new JArray();

                foreach (var subRow in ts["timeSeries"])
                {
                    if (subRow.Count() < 3) continue; // need X, Y and something for filters to work

                    var subJa = new JArray(operation.Columns.Select(c => subRow[colPositions[c]]).ToArray());

                    ja.Add(subJa);
                }

                result["timeSeries"] = ja;

                r[operation.Field.LC()] = result;
            }
        }
    

        /// <summary>
        /// Hides rows in the listed statuses unless the item's own filters ask for them; a filter
        /// on status "Deleted" removes "Deleted" from the list, so deleted rows can be returned
        /// while the other five stay excluded.
        /// </summary>
        private void AddStatusExcludeFilter(QueryDefinition query, JObject qItem)
        {
            // Only add if the view has a status column
            if (!query.View.Columns.ContainsName("Status")) 
                return;

            var notIn = new List<string>() { "None", "Blocked", "Discarded", "Canceled", "Creating", "Deleted" };

            if (qItem["filters"] != null)
            {
                foreach (JObject filter in qItem["filters"])
                {
                    if (!filter.Value<string>("field").Equals("status", StringComparison.OrdinalIgnoreCase))
                        continue;

                    //If we have a filter specified to look for an explicit status 
                    //then we'll not add the 'NOT IN' clause for it
                    if (filter["value"] != null)
                    {
                        var s = filter.ValueIC<string>("value");
                        notIn.Remove(s);
                    }
                    else if (filter["values"] != null)
                    {
                        var values = filter.ValuesIC<string>("values");

                        foreach (var s in values)
                        {
                            notIn.Remove(s);
                        }
                    }
                }
            }

            var field = new QueryDefinition.Field("Status");
            // The Status filter parameters are sent as fixed-length ANSI strings.
            field.DbType = DbType.AnsiStringFixedLength;

            var filterNotIn = new QueryDefinition.Filter(field, "not_in", notIn);
            query.AddFilter(filterNotIn, "AND");
        }

        #region IDisposable Support

        /// <summary>
        /// Releases the context and adapter that the constructor created.
        /// </summary>
        public void Dispose()
        {
            _db.Dispose();
            _adapter.Dispose();
        }
        #endregion
    }
}
