using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Model.CodeGen;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.DataAccess.Queries.Definitions;
using Datamodel = Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.SqlBuilders;

namespace Oblatec.Core.DataAccess.Adapters
{
    /// <summary>
    /// Interface to generic to database access methods.
    /// </summary>
    public interface IDatabaseAdapter : IDisposable
    {
        /// <summary>
        /// Upper bound on the number of parameters one command can carry; batch and IN-list callers
        /// must split their work to stay under it.
        /// </summary>
        int MAX_PARAMETERS { get; }

        /// <summary>
        /// The database connection.
        /// </summary>
        IDbConnection Connection { get; }

        /// <summary>
        /// The current database transaction if one exists; otherwise null.
        /// </summary>
        IDbTransaction Transaction { get; }

        /// <summary>
        /// Gets or sets the wait time before terminating the attempt to execute a command and generating an error.
        /// </summary>
        int CommandTimeout { get; set; }

        /// <summary>
        /// Gets the SQL builder.
        /// </summary>
        /// <value>
        /// The SQL builder.
        /// </value>
        SqlBuilder SqlBuilder { get; }
        #region Transaction Methods
        /// <summary>
        /// Starts the transaction.
        /// </summary>
        /// <exception cref="DatabaseException"></exception>
        void BeginTransaction();


        /// <summary>
        /// Commits the transaction.
        /// </summary>
        /// <exception cref="DatabaseException"></exception>
        void CommitTransaction();


        /// <summary>
        /// Rollbacks the transaction.
        /// </summary>
        /// <exception cref="DatabaseException"></exception>
        void RollbackTransaction();
        #endregion

        #region Query Execution Methods

        /// <summary>
        /// Executes the query, and returns the number of rows effected.
        /// </summary>
        /// <param name="sql">The sql to execute.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns>Number of rows affected</returns>
        /// <exception cref="DatabaseException"></exception>
        int ExecuteNonQuery(string sql, params object[] parameters);


        /// <summary>
        /// Executes the query and returns the first value.
        /// </summary>
        /// <param name="sql">The sql to execute.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns>The first column of the first row in the result set, or a null reference if the result set is empty</returns>
        /// <exception cref="DatabaseException"></exception>
        object ExecuteScalar(string sql, params object[] parameters);


        /// <summary>
        /// Executes the query and returns the data reader.
        /// </summary>
        /// <param name="sql">The sql to execute.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        /// <exception cref="DatabaseException"></exception>
        IDataReader ExecuteReader(string sql, params object[] parameters);

        //Execute several sql statements such as DDL
        void ExecuteMultiStatementSql(string sql, params object[] parameters);

        /// <summary>
        /// Reads the live database schema into a Datamodel, for example to compare it with a target
        /// model.
        /// </summary>
        Datamodel LoadDatabaseTables();
        /// <summary>
        /// Reads the views defined in the live database.
        /// </summary>
        List<Datamodel.View> LoadDatabaseViews();
        #endregion

        /// <summary>
        /// Executes a query definition with the specified result filter criteria.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="onlyCount">if set to <c>true</c> [only count] signifies that only the count should be returned.</param>
        /// <returns>A Record Set matching the Query, with optional result filtering</returns>
        QueryResult ExecuteQueryDefinition(QueryDefinition query, bool onlyCount = false);


        /// <summary>
        ///  Executes a result set of entities that match the query.  The minimal_att attribute list is returned with the entities.
        /// </summary>
        /// <param name="searchTerm">The free form search entered by the user.  E.g. "Steel".</param>
        /// <param name="query">
        /// The query.  Only fields representing the query will be preserved.  All result filtering will be ignored.
        /// </param>
        /// <returns></returns>
        QueryResult ExecuteEntityIndexQuery(String searchTerm, QuerySearch query = null); 


        #region Dynamic Entity Methods

        /// <summary>
        /// Gets an entity with the specified id.  A entity is a union of all the base, custom, external, and extended tables for that Entity.
        /// </summary>
        /// <param name="entityClass">The entity class.</param>
        /// <param name="id">The id of the entity (UUID).</param>
        /// <param name="includeAssociatedRecords">Whether to include associated records.</param>
        /// <returns></returns>
        DynamicEntity FetchEntity(string id, string entityClass, bool includeAssociatedRecords = false);

        /// <summary>
        /// Determines whether [can write] [the specified idn].
        /// </summary>
        /// <param name="id">The IDN.</param>
        /// <param name="entityClass">The entity class.</param>
        /// <returns></returns>
        bool CanWrite(string id, string entityClass);


        /// <summary>
        /// Determines whether [can read] [the specified idn].
        /// </summary>
        /// <param name="id">The IDN.</param>
        /// <param name="entityClass">The entity class.</param>
        /// <returns></returns>
        bool CanRead(string id, string entityClass);
        

        /// <summary>
        /// Deletes an associated record.
        /// <param name="id">The Id of the associated record to delete.</param>
        /// <param name="entityClass">The entity class.</param>
        /// </summary>
        void DeleteAssociatedRecord(long id, string entityClass);


        /// <summary>
        /// Deletes an entity and its associated records.
        /// <param name="id">The Id of the entity to delete.</param>
        /// <param name="entityClass">The entity class.</param>
        /// </summary>
        void DeleteEntity(string id, string entityClass);


        
        /// <summary>
        /// Inserts entities and their associated records.
        /// </summary>
        /// <param name="entitiesToInsert">The entities to insert.</param>
        /// <exception cref="Exception"></exception>
        void InsertEntities(List<DynamicEntity> entitiesToInsert);


        
        /// <summary>
        /// Updates the entities and their associated records.
        /// </summary>
        /// <param name="entitiesToUpdate">The entities to update.</param>
        /// <param name="updateVersion">if true, update version and audit fields; otherwise false.</param>
        /// <exception cref="Exception"></exception>
        void UpdateEntities(List<DynamicEntity> entitiesToUpdate, bool updateVersion = true);

        #endregion

        #region ID Creation Methods
        /// <summary>
        /// Creates the ID based on the request.
        /// </summary>
        /// <param name="requests">The requests.  Each request is for a type of ID with a given number.  </param>
        /// <returns>Updated instance of <see cref="requests"/> with updated values.</returns>
        List<CreatedIDs> CreateIDs(List<CreatedIDs> requests);

        #endregion

        #region Free Text Methods

        /// <summary>
        /// Free-text search across entities for the given term.
        /// </summary>
        List<FreeTextResultModel> FreeTextSearchQuery(string searchTerm);
        /// <summary>
        /// Same search as the plain free-text query, with each result decorated further, for
        /// example by an IFreeTextHandler.
        /// </summary>
        List<FreeTextResultModel> DecoratedFreeTextSearchQuery(string searchTerm);
        #endregion
    }
}
