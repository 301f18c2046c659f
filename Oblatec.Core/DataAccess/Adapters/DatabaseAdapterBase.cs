/*
 * Reads and writes records through a single open connection, at most one transaction at a time,
 * and a list of every command it has created. A read goes from SqlBuilder, which supplies SQL text
 * and a flat parameter list, through CreateCommand and ExecuteReader into ReadDataFromSql. That
 * method converts each column by its model type, derives access for note, file and event rows,
 * attaches project IDs and drops rows the caller may not see. FetchEntity uses the same path to
 * attach related records to one entity. Commands stay tracked until their transaction ends or the
 * adapter is disposed, and BeginTransaction must come before CommitTransaction or
 * RollbackTransaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.DataAccess.Queries.Definitions;
using Oblatec.Core.DataAccess.SqlBuilders;
using Oblatec.Core.Utils;
using static Oblatec.Core.DataAccess.Queries.QueryDefinition;

namespace Oblatec.Core.DataAccess.Adapters
{
   /// <summary>
   /// Subclasses supply ID creation, schema and view loading, multi-statement execution, inserts
   /// and updates. This base class handles reading, access filtering, transactions and command
   /// lifetime.
   /// </summary>
   public abstract class DatabaseAdapterBase : IDatabaseAdapter
   {
      private readonly IDbConnection _connection;
      /// <summary>
      /// Null while no transaction is open. BeginTransaction sets it and CommitTransaction or
      /// RollbackTransaction clears it. While it is set, CreateCommand attaches it to every command
      /// it builds.
      /// </summary>
      private IDbTransaction _transaction;
      private readonly Datamodel _model;
      private readonly SqlBuilder _sqlBuilder;
      /// <summary>
      /// Group 1 captures the leading letters and group 2 everything after the first "_V_". For
      /// example, "Core_V_Samples" gives "Core" and "Samples", while "Core2_V_X" does not match
      /// because digits are not allowed before "_V_".
      /// </summary>
      protected static readonly Regex OBLATEC_VIEW_NAME_PATTERN = new Regex(@"^([A-Za-z]+)_V_(.*)$");

      public abstract List<CreatedIDs> CreateIDs(List<CreatedIDs> requests);
      public abstract Datamodel LoadDatabaseTables();
      public abstract List<Datamodel.View> LoadDatabaseViews();
      public virtual int MAX_PARAMETERS => 2100;
      public abstract void ExecuteMultiStatementSql(string sql, params object[] parameters);
      public abstract void InsertEntities(List<DynamicEntity> entitiesToInsert);
      public abstract void UpdateEntities(List<DynamicEntity> entitiesToUpdate, bool updateVersion = true);
      public IDbConnection Connection => _connection;
      public IDbTransaction Transaction => _transaction;
      public SqlBuilder SqlBuilder => _sqlBuilder;
      /// <summary>
      /// Copied onto each command when CreateCommand builds it, so a change affects only later
      /// commands. ADO.NET measures this in seconds.
      /// </summary>
      public int CommandTimeout { get; set; } = 30;

      /// <summary>
      /// ExecuteNonQuery, ExecuteScalar and ExecuteReader add every command they create here. Only
      /// DisposeCommands removes entries, so commands run outside a transaction stay in the list
      /// until Dispose.
      /// </summary>
      List<IDbCommand> _commands = new List<IDbCommand>();

      protected DatabaseAdapterBase(IDbConnection connection, Datamodel model, SqlBuilder sqlBuilder)
      {
         _connection = connection;
         _model = model;
         _sqlBuilder = sqlBuilder;
         // The connection is opened here once, and CreateCommand reopens it if it has been closed
         // since.
         _connection.Open();
      }

      /// <summary>
      /// Parses the value as JSON when the model column has database type JSON or is named
      /// Attributes, and returns it unchanged otherwise. A non-null value must then be a string, or
      /// the cast throws. ReadDataFromSql handles JSON columns before it gets here, so on that path
      /// the value comes back unchanged unless a subclass override converts it.
      /// </summary>
      protected virtual object CastValue(object value, Datamodel.Column column, string columnName)
      {
         if (column != null && (column.Database.Type == "JSON" || column.Name == "Attributes") && value != null)
         {
            value = Newtonsoft.Json.JsonConvert.DeserializeObject((string)value);
         }
         return value;
      }

      /// <summary>
      /// Runs only when the model contains Core_Sequence. It copies the ID prefix and minimum digit
      /// count of each sequence row onto the table the row names. Rows that match no table are
      /// ignored.
      /// </summary>
      protected void LoadSequences(Datamodel model)
      {
         if (model.Tables.Any(t => t.FullName.Equals("Core_Sequence")))
         {
            using (var reader = ExecuteReader("SELECT ID, NextValue, Prefix, MinDigits FROM Core_Sequence"))
            {
               while (reader.Read())
               {
                  string tableName = reader.GetString(0);
                  // The comparison is ordinal, so only an uppercase "ID" suffix is removed. For
                  // example, "SampleID" becomes "Sample", which is then matched against table
                  // names ignoring case, while "SampleId" stays as it is.
                  if (tableName.EndsWith("ID", StringComparison.Ordinal))
                  {
                     tableName = tableName.Substring(0, tableName.Length - 2);
                  }

                  Datamodel.Table table = model.Tables.FirstOrDefault(x => x.Name.Equals(tableName, StringComparison.InvariantCultureIgnoreCase));
                  if (table != null)
                  {
                     table.IDPrefix = reader.GetString(2);
                     table.IDMinDigits = reader.GetInt32(3);
                  }
               }
            }
         }
      }

      /// <summary>
      /// Keeps the part after the first dot and then applies ToLowerFirst when camel case is asked
      /// for. For example, "t.Name" becomes "Name", or "name" with camel case. For "a.b.c" only "b"
      /// is kept.
      /// </summary>
      string GetNormalizedColumnName(string colName, bool camelCasePropertyNames)
      {
         if (colName.Contains('.'))
         {
            // strip out any namespace qualifiers if the user left that on for some any reason
            colName = colName.Split('.')[1];
         }

         if (camelCasePropertyNames)
         {
            colName = colName.ToLowerFirst();
         }

         return colName;
      }

      /// <summary>
      /// Reads every row into a DynamicEntity keyed by normalized column name, then applies
      /// CheckCustomRLS and AddProjectIDs, and finally builds a new result holding only the rows
      /// the caller may see. A passed-in result has the new rows appended to it before filtering,
      /// but the returned object is always a fresh QueryResult.
      /// </summary>
      QueryResult ReadDataFromSql(QueryDefinition query, string sql, List<object> parameters,
         QueryResult result = null, bool checkCustomRls = true)
      {
         if (result == null)
            result = new QueryResult();

         // Both maps are keyed by the name the reader reports, so normalization and the model
         // lookup happen once per column per query rather than once per row.
         var normalizedColumnNames = new Dictionary<string, string>();
         var columns = new Dictionary<string, Datamodel.Column>();

         using (var reader = ExecuteReader(sql, parameters.ToArray()))
         {
            while (reader.Read())
            {
               var row = new DynamicEntity();

               for (int i = 0; i < reader.FieldCount; i++)
               {
                  string colName = reader.GetName(i);

                  string normColName;
                  if (!normalizedColumnNames.TryGetValue(colName, out normColName))
                  {
                     normColName = GetNormalizedColumnName(colName, query.CamelCasePropertyNames);
                     normalizedColumnNames.Add(colName, normColName);
                     // The entry is null when the view has no column with that name, as with
                     // joined or computed columns. SingleOrDefault throws if two view columns
                     // share the name ignoring case.
                     columns.Add(colName, query.View.Columns.SingleOrDefault(x => x.Name.Equals(normColName, StringComparison.OrdinalIgnoreCase)));
                  }

                  // A DBNull stays null, because the empty branch below leaves the value unset.
                  object value = null;
                  if (reader.IsDBNull(i))
                  {
                  }
                  else
                  {

                     var column = columns[colName];

                     // This test uses the raw reader name, so these two columns are read as
                     // strings whatever the model says and whether or not camel case is on.
                     if (colName == "EClass" || colName == "AccessType")
                     {
                        value = reader.GetString(i);
                     }
                     else if (column == null)
                     {
                        value = reader.GetValue(i);
                     }
                     else if (column.Database.Type == "JSON" || column.Name == "Attributes")
                     {
                        // If the text is not valid JSON, the raw string is stored instead of
                        // failing the whole read.
                        string strVal = reader.GetString(i);
                        try
                        {
                           value = Newtonsoft.Json.JsonConvert.DeserializeObject(strVal);
                        }
                        catch
                        {
                           value = strVal;
                        }
                     }
                     else if (column.ClrType == "string")
                     {
                        value = reader.GetString(i);
                     }
                     else if (column.ClrType == "int")
                     {
                        value = reader.GetInt32(i);
                     }
                     else
                     {
                        // Any other model type goes through the overridable CastValue with the
                        // provider's raw value.
                        value = CastValue(reader.GetValue(i), column, normColName);
                     }
                  }

                  // Rows are keyed by the normalized name, which is why later code looks up
                  // "accessType", "subjectID" and similar keys.
                  row[normColName] = value;
               }

               result.Rows.Add(row);
            }
         }

         // FetchEntity passes false for file and event rows, so their access is not rederived from
         // their subject records.
         if (checkCustomRls)
         {
            CheckCustomRLS(query, result);
         }

         // This runs before filtering, so the project lookup also includes rows that are about to
         // be dropped.
         AddProjectIDs(query, result);

         // Filter out rows where the user has no right to any of the data
         var filteredResult = new QueryResult();
         foreach (var row in result.Rows)
         {
            // A row is dropped only when it has AccessType exactly "None" (case-sensitive) and
            // redacted rows are not requested. Rows without an access type are always kept.
            if ((!query.IncludeRedacted && !string.IsNullOrEmpty(row.AccessType)) && row.AccessType.Equals("None"))
               continue;

            // canWrite is added only when the access type column is kept. When the column is not
            // requested, "accessType" is removed and canWrite is never set.
            if (!query.IncludeAccessTypeColumn && !string.IsNullOrEmpty(row.AccessType))
            {
               row.Remove("accessType");
            }
            else if (!string.IsNullOrEmpty(row.AccessType) && row.AccessType.Equals("Write", StringComparison.OrdinalIgnoreCase))
            {
               row["canWrite"] = true;
            }

            filteredResult.Rows.Add(row);
         }

         result = filteredResult;

         // Because filteredResult is new, a Total set on a passed-in result is not carried over.
         // When Total is zero it becomes the kept-row count. For example, 5 rows read with 2 of
         // them "None" and no redacted rows requested gives a Total of 3.
         if (result.Total == 0)
         {
            result.Total = result.Rows.Count;
         }

         return result;
      }

      /// <summary>
      /// Runs only when the query selects all columns and the view is a table whose
      /// ProjectAssocation is "Multi". Each of 1 to 999 rows gets a "projectIDs" list, and the same
      /// list object is stored in projectIDMap, so filling the map fills the rows. With 1000 or
      /// more rows, no row gets the key.
      /// </summary>
      void AddProjectIDs(QueryDefinition query, QueryResult result)
      {
         if (!query.Columns.Any() && query.View is Datamodel.Table &&
             (query.View as Datamodel.Table).ProjectAssocation.Equals("Multi"))
         {
            if (result.Rows.Count < 1000 && result.Rows.Count > 0)
            {
               var projectIDMap = new Dictionary<string, List<string>>();
               var sqlParameters = new List<string>();
               var inStatement = new List<string>();

               for (int i = 0; i < result.Rows.Count; i++)
               {
                  // For 3 rows, this loop builds "IN (@entityID0,@entityID1,@entityID2)" and
                  // parameter pairs such as "@entityID0" followed by the first row's ID.
                  result.Rows[i]["projectIDs"] = projectIDMap[result.Rows[i].ID] = new List<string>();
                  inStatement.Add("@entityID" + i);
                  sqlParameters.AddRange(new string[] { "@entityID" + i, result.Rows[i].ID });
               }

               var projectIDsSql = "SELECT EntityID, ProjectID FROM " + query.View.FullName + "_Project WHERE EntityID IN (" + String.Join(",", inStatement) + ")";
               using (var reader = ExecuteReader(projectIDsSql, sqlParameters.ToArray()))
               {
                  while (reader.Read())
                  {
                     // The IN filter limits EntityID to IDs of these rows, so the map lookup finds
                     // the list attached to the matching row.
                     projectIDMap[reader.GetString(0)].Add(reader.GetString(1));
                  }
               }
            }

         }
      }

      /// <summary>
      /// For notes, files and events, access follows the record each row points to through
      /// subjectClass and subjectID. Rows not already at Write are grouped by subject class, and
      /// one query per class fetches those subjects with their access type. A row takes its
      /// subject's access, or becomes "None" with its private columns blanked when the subject is
      /// missing or unreadable.
      /// </summary>
      void CheckCustomRLS(QueryDefinition query, QueryResult result)
      {
         if (query.View.FullName == "Core_Note" || query.View.FullName == "Core_File" || query.View.FullName == "Core_Event")
         {
            // This sequence is lazy, so each later use filters result.Rows again.
            var rowsWithCustomAccessControl = result.Rows.Where(r => r.AccessType != "Write");
            if (rowsWithCustomAccessControl.Any())
            {
               var otherRowsByClass = new Dictionary<string, IEnumerable<string>>();
               foreach (var rowsOfClass in rowsWithCustomAccessControl.GroupBy(r => r.Value<string>("subjectClass")))
               {
                  otherRowsByClass.Add(rowsOfClass.Key, rowsOfClass.Select(r => r.Value<string>("subjectID")));
               }

               var otherRows = new List<DynamicEntity>();
               foreach (var item in otherRowsByClass)
               {
                  var q = new QueryDefinition()
                  {
                     View = _model.FindTable(item.Key),
                     IncludeAccessTypeColumn = true,
                     IncludeEClassColumn = true,
                     Columns = new List<Field>() { new Field("id") },
                     FilterExpression = new Filter(new Field("id"), "in", item.Value.ToList())
                  };

                  // When the subject itself has a subject, its subject columns are also read, so
                  // the nested read can derive that subject's access in turn.
                  if (q.View.Columns.Any(c => c.NameLC == "subjectid"))
                  {
                     q.Columns.Add(new Field("subjectID"));
                     q.Columns.Add(new Field("subjectClass"));
                  }

                  otherRows.AddRange(ExecuteQueryDefinition(q, false).Rows);
               }

               foreach (var row in rowsWithCustomAccessControl)
               {
                  // Matching needs both the class and the ID, because the same ID can exist in
                  // several subject classes. Each row is a linear search over otherRows.
                  var otherRow = otherRows.FirstOrDefault(e => e.Value<string>("eClass") == row.Value<string>("subjectClass") && e.ID == row.Value<string>("subjectID"));
                  if (otherRow == null || otherRow.AccessType == "None")
                  {
                     // If there are no other rows, then this record can only be written by its owner
                     // If the access type is none, then we don't have rights to the associated record, so to any record associated with it
                     row.AccessType = "None";

                     // Blanks only columns that are neither shared nor marked always visible, and
                     // only when the row contains them. Identifying fields therefore remain on a
                     // redacted row.
                     foreach (var column in query.View.Columns.Where(c => !c.Database.IsShared && !c.IsAlwaysVisible))
                     {
                        if (row.HasField(column.Name))
                        {
                           row[column.Name] = null;
                        }
                     }
                  }
                  else
                  {
                     row.AccessType = otherRow.AccessType;
                  }
               }
            }
         }
      }

      /// <summary>
      /// Only one transaction can be open at a time. A second call before commit or rollback
      /// throws.
      /// </summary>
      public void BeginTransaction()
      {
         if (_transaction != null)
            throw new Exception("Nested begin-transaction calls not handled, yet");
         _transaction = _connection.BeginTransaction();
      }

      /// <summary>
      /// Disposes the commands bound to this transaction before committing, then disposes the
      /// transaction and clears the field so a new one can begin.
      /// </summary>
      public virtual void CommitTransaction()
      {
         if (_transaction == null)
            throw new Exception("Committing transaction without begin");

         DisposeCommands(_transaction);
         _transaction.Commit();
         _transaction.Dispose();
         _transaction = null;
      }

      public virtual void RollbackTransaction()
      {
         if (_transaction == null)
            throw new Exception("Rolling back transaction without begin");

         // Commands are released before the rollback, as in CommitTransaction.
         DisposeCommands(_transaction);

         // Was the connection closed before we could issue a rollback? If so, don't bother rolling back.
         if (_transaction.Connection != null)
         {
            _transaction.Rollback();
         }

         // Disposing and clearing happen even when the rollback was skipped, so the adapter can
         // start a new transaction.
         _transaction.Dispose();
         _transaction = null;
      }

      /// <summary>
      /// When onlyCount is true, rows are not read and an empty result is returned. A count query
      /// runs when paging (Fetch above zero) or when counting only, and its value replaces Total.
      /// For example, Fetch 20 over 57 matches gives 20 rows with Total 57.
      /// </summary>
      public QueryResult ExecuteQueryDefinition(QueryDefinition query, bool onlyCount = false)
      {
         QueryResult result;
         if (!onlyCount)
         {
            var (sql, parameters) = _sqlBuilder.GenerateResult(query);
            result = ReadDataFromSql(query, sql, parameters);
         }
         else
         {
            result = new QueryResult();
         }

         if (query.Fetch > 0 || onlyCount)
         {
            var (sql, parameters) = _sqlBuilder.GenerateCount(query);
            // The scalar is assigned through dynamic, so its runtime type decides the conversion
            // into Total.
            result.Total = (dynamic)ExecuteScalar(sql, parameters.ToArray());
         }

         return result;
      }

      public QueryResult ExecuteEntityIndexQuery(string searchTerm, QuerySearch query = null)
      {
         if (query == null)
         {
            query = new QuerySearch(_model, null);
         }

         searchTerm += '%';

         var (sql, parameters) = _sqlBuilder.GenerateResult(query, null);
         parameters.Add("@SearchTerm");
         parameters.Add(searchTerm);

         var result = ReadDataFromSql(query, sql, parameters);
         return result;
      }

      /// <summary>
      /// Returns null when the entity cannot be read and the row alone when its access is "None".
      /// Otherwise it attaches files, audit events, events and, by class, cross references, step
      /// usage, children or parents, and optionally associated records.
      /// </summary>
      public virtual DynamicEntity FetchEntity(string id, string lcEClass, bool includeAssociatedRecords = false)
      {
         lcEClass = lcEClass.ToLowerInvariant();
         QueryFetchEntity query = new QueryFetchEntity(_model, lcEClass, id);
         var (sql, parameters) = _sqlBuilder.GenerateResult(query);
         var queryResult = ReadDataFromSql(query, sql, parameters);

         if (queryResult.Rows.Count == 0)
            return null;

         var row = queryResult.Rows[0];
         if (row.AccessType.Equals("None", StringComparison.OrdinalIgnoreCase))
         {
            // No access at all, we shouldn't fetch its associated items either
            return row;
         }

         if (row.AccessType.Equals("Write", StringComparison.OrdinalIgnoreCase))
         {
            row["canWrite"] = true;
         }

         // One shared list of three FieldParameter/value pairs, typed AnsiString, goes to every
         // statement below, including those that use only @entityID.
         var uriParams = new List<object>()
         {
            new FieldParameter() { Name = "@entityClass", DbType = DbType.AnsiString }, lcEClass,
            new FieldParameter() { Name = "@entityID", DbType = DbType.AnsiString }, id,
            new FieldParameter() { Name = "@fileStatus", DbType = DbType.AnsiString }, "Discarded"
         };

         // Discarded files are excluded. SubjectClass is compared with LIKE against the lowercased
         // class.
         sql = @"SELECT ID, Name, MediaType, Type, Size
                                   FROM Core_File
                                  WHERE SubjectClass LIKE @entityClass AND SubjectID = @entityID AND Status <> @fileStatus
                               ORDER BY Name";
         row["files"] = ReadDataFromSql(new QueryDefinition() { View = _model.FindTable("File") }, sql, uriParams, null, false).Rows;

         sql = @"SELECT *
                                   FROM Log_AuditEvent
                                  WHERE SubjectClass LIKE @entityClass AND SubjectID = @entityID";
         row["auditEvents"] = ReadDataFromSql(new QueryDefinition() { View = _model.FindTable("AuditEvent") }, sql, uriParams).Rows;

         sql = @"SELECT *
                                   FROM Core_Event
                                  WHERE SubjectClass LIKE @entityClass AND SubjectID = @entityID
                               ORDER BY Name";
         row["events"] = ReadDataFromSql(new QueryDefinition() { View = _model.FindTable("Event") }, sql, uriParams, null, false).Rows;

         if (query.View is Datamodel.Table table && table.IsEntity)
         {
            sql = @"SELECT SortIndex, Type, FromClass, FromID, ToClass, ToID
                                   FROM Core_XRef
                                  WHERE (FromClass LIKE @entityClass AND FromID = @entityID) OR (ToClass LIKE @entityClass AND ToID = @entityID)
                               ORDER BY SortIndex, Type, FromID, ToID, ID";
            row["xRefs"] = ReadDataFromSql(new QueryDefinition() { View = _model.FindTable("XRef") }, sql, uriParams).Rows;

            sql = @"SELECT s.ID, s.Type, s.Status, s.UserID, s.DepartmentID, s.Description, s.DateStarted, s.DateCompleted, s.Name
                                    FROM WFM_StepInput AS si
                                    JOIN WFM_Step AS s ON s.ID = si.StepID
                                   WHERE si.EntityID = @entityID AND si.EntityClass LIKE @entityClass
                                ORDER BY si.SortIndex";
            row["usedIn"] = ReadDataFromSql(new QueryDefinition() { View = _model.FindTable("StepInput") }, sql, uriParams).Rows;
         }

         // For sample, experiment and step, children are rows of the same table whose ParentID is
         // this ID. For plate and resultset, links live in a separate parent table that is read in
         // both directions.
         if (lcEClass == "sample" || lcEClass == "experiment" || lcEClass == "step")
         {
            sql = @"SELECT ID AS ChildID, ParentID
                                       FROM " + query.View.FullName + @"
                                      WHERE ParentID = @entityID
                                   ORDER BY ID";
            row["children"] = ReadDataFromSql(new QueryDefinition() { View = query.View }, sql, uriParams).Rows;
         }
         else if (lcEClass == "plate" || lcEClass == "resultset")
         {
            var plateQuery = new QueryDefinition() { View = _model.FindTable(lcEClass == "resultset" ? "ResultSetParent" : "PlateParent") };
            sql = @"SELECT ChildID, ParentID, Type
                                      FROM " + plateQuery.View.FullName + @"
                                     WHERE ChildID = @entityID
                                  ORDER BY SortIndex, ID";
            row["parents"] = ReadDataFromSql(plateQuery, sql, uriParams).Rows;

            sql = @"SELECT ChildID, ParentID, Type
                                       FROM " + plateQuery.View.FullName + @"
                                      WHERE ParentID = @entityID
                                   ORDER BY SortIndex, ID";
            row["children"] = ReadDataFromSql(plateQuery, sql, uriParams).Rows;
         }

         // Finds tables that have a master-ID column and a foreign key to this class. Each table
         // is read where its first master-ID column equals the ID. The rows are stored under the
         // table name plus "s", so "Comment" becomes "Comments".
         if (includeAssociatedRecords)
         {
            var tables = _model.Tables.Where(x => x.Columns.Any(c => c.Database.IsMasterID)).ToList();
            var foreignKeyTables = tables.Where(x => x.Columns.Any(y => !string.IsNullOrEmpty(y.Database.ForeignKeyTo) &&
            y.Database.ForeignKeyTo.Equals(lcEClass, StringComparison.InvariantCultureIgnoreCase))).ToList();

            foreach (var ft in foreignKeyTables)
            {
               var q = new QueryDefinition() { View = ft };
               var col = ft.Columns.First(c => c.Database.IsMasterID);
               var assoc = "SELECT * FROM " + q.View.FullName + " Where " + col.Name + " = @entityID";
               row[ft.Name + "s"] = ReadDataFromSql(q, assoc, uriParams).Rows;
            }
         }
         return row;
      }

      /// <summary>
      /// Selects only the id. Returns true only when exactly one row comes back and its accessType
      /// value is "Write".
      /// </summary>
      public bool CanWrite(string id, string entityClass)
      {
         var query = new QueryFetchEntity(_model, entityClass, id);
         query.Columns = new List<Field>() { new Field("id") };

         var (sql, parameters) = _sqlBuilder.GenerateResult(query);
         var queryResult = ReadDataFromSql(query, sql, parameters);

         return queryResult.Count == 1 && queryResult.Rows[0].Value<string>("accessType") == "Write";
      }

      /// <summary>
      /// Same query as CanWrite, but both "Read" and "Write" count as readable.
      /// </summary>
      public bool CanRead(string id, string entityClass)
      {
         var query = new QueryFetchEntity(_model, entityClass, id);
         query.Columns = new List<Field>() { new Field("id") };

         var (sql, parameters) = _sqlBuilder.GenerateResult(query);
         var queryResult = ReadDataFromSql(query, sql, parameters);

         return queryResult.Count == 1 && (queryResult.Rows[0].Value<string>("accessType") == "Read" || queryResult.Rows[0].Value<string>("accessType") == "Write");
      }

      /// <summary>
      /// Same as DeleteEntity except for the ID type. The subclass executes the generated SQL as
      /// multiple statements.
      /// </summary>
      public void DeleteAssociatedRecord(long id, string entityClass)
      {
         var (sql, parameters) = _sqlBuilder.GenerateDelete(id, entityClass);
         ExecuteMultiStatementSql(sql, parameters.ToArray());
      }

      public void DeleteEntity(string id, string entityClass)
      {
         var (sql, parameters) = _sqlBuilder.GenerateDelete(id, entityClass);
         ExecuteMultiStatementSql(sql, parameters.ToArray());
      }

      /// <summary>
      /// ExecuteNonQuery, ExecuteScalar and ExecuteReader all track their command for later
      /// disposal. A returned reader belongs to the caller, who must dispose it.
      /// </summary>
      public int ExecuteNonQuery(string sql, params object[] parameters)
      {
         IDbCommand cmd = CreateCommand(sql, parameters);
         _commands.Add(cmd);
         return cmd.ExecuteNonQuery();
      }

      public object ExecuteScalar(string sql, params object[] parameters)
      {
         IDbCommand cmd = CreateCommand(sql, parameters);
         _commands.Add(cmd);
         return cmd.ExecuteScalar();
      }

      public IDataReader ExecuteReader(string sql, params object[] parameters)
      {
         IDbCommand cmd = CreateCommand(sql, parameters);
         _commands.Add(cmd);
         return cmd.ExecuteReader();
      }

      protected virtual string PreprocessSql(string sql)
      {
         return sql;
      }

      protected virtual IDbCommand CreateCommand(string sql, params object[] parameters)
      {
         if (_connection.State != ConnectionState.Open)
            _connection.Open();

         IDbCommand comm = _connection.CreateCommand();
         comm.Transaction = _transaction;
         // Subclasses can override PreprocessSql to rewrite the text of every command before it
         // runs.
         comm.CommandText = PreprocessSql(sql);
         comm.CommandTimeout = CommandTimeout;

         // parameters can be a string & value pairs, or custom parameter objects that have more details (name+DbType)
         for (int i = 0; i < parameters.Length; i += 2)
         {
            object value = parameters[i + 1];
            if (value == null || value.Equals(""))
               value = DBNull.Value;

            IDbDataParameter sqlParameter = comm.CreateParameter();
            sqlParameter.Value = value;

            if (parameters[i] is FieldParameter)
            {
               FieldParameter fieldParam = parameters[i] as FieldParameter;
               sqlParameter.ParameterName = fieldParam.Name;
               sqlParameter.DbType = fieldParam.DbType;
            }
            else
            {
               sqlParameter.ParameterName = (string)parameters[i];
            }

            comm.Parameters.Add(sqlParameter);
         }

         return comm;
      }

      /// <summary>
      /// Rolls back first, because rollback releases that transaction's commands. It then disposes
      /// whatever commands remain and closes the connection.
      /// </summary>
      public void Dispose()
      {
         if (_transaction != null) RollbackTransaction();

         DisposeCommands();

         _connection.Close();
         _connection.Dispose();
      }

      void DisposeCommands(IDbTransaction currentTransaction = null)
      {
         // Without a transaction, every tracked command is disposed. Only the disposed ones stop
         // being tracked.
         var commandsToDispose = (currentTransaction == null ? _commands : _commands.Where(c => c.Transaction == currentTransaction)).ToList();

         foreach (var command in commandsToDispose)
            command.Dispose();

         _commands.RemoveAll(commandsToDispose.Contains);
      }

      /// <summary>
      /// Each index row becomes one item with the row's EClass and ID and the row itself as its
      /// only associated entity. The 0 and the empty string are passed as given.
      /// </summary>
      public virtual List<FreeTextResultModel> FreeTextSearchQuery(string searchTerm)
      {
         var items = new List<FreeTextResultModel>();
         var searchResult = ExecuteEntityIndexQuery(searchTerm);
         foreach (var result in searchResult.Rows)
         {
            var searchResultItem = new FreeTextResultModel(0, result.Value<string>("EClass"), result.ID, string.Empty);
            searchResultItem.AssociatedEntities = new List<DynamicEntity>();
            searchResultItem.AssociatedEntities.Add(result);

            items.Add(searchResultItem);
         }

         return items;
      }

      public virtual List<FreeTextResultModel> DecoratedFreeTextSearchQuery(string searchTerm)
      {
         //fall back to freetext implementation in case this instance isn't a postgres instance
         return FreeTextSearchQuery(searchTerm);
      }
   }
}
