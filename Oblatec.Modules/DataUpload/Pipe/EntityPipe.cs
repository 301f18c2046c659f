using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Adapters;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;
using System.Collections.Generic;

namespace Oblatec.Modules.DataUpload.Pipe
{
	/// <summary>
	/// Base class that provides methods that are called in different phases when an entity is imported or edited
	/// </summary>
	public abstract class EntityPipe : IEntityPipe
	{
		/// <summary>
		/// Shared by derived pipes to reach the model, the adapter, the insert queue and the user
		/// manager.
		/// </summary>
		protected readonly SaveEntitiesService _saveService;

		/// <summary>
		/// Every derived pipe passes the save service through here, and all hooks rely on it being
		/// set.
		/// </summary>
		public EntityPipe(SaveEntitiesService saveService)
		{
			_saveService = saveService;
		}

		/// <summary>
		/// Does nothing by default, so a pipe that does not override it never blocks an insert.
		/// </summary>
		public virtual void CheckInsertPermissions(Table table, JObject json) { }

		/// <summary>
		/// Does nothing by default, so a pipe that does not override it never blocks an update.
		/// </summary>
		public virtual void CheckUpdatePermissions(Table table, DynamicEntity dbEntity, JObject json) { }

		/// <summary>
		/// Allows a module to specify post processing of a field value during import
		/// </summary>
		/// <param name="entity">The entity being processed</param>
		/// <param name="column">The column (only if this is the last part of an attribute field)</param>
		/// <param name="fieldName">The name of the field</param>
		/// <param name="value">The value of the field</param>
		/// <param name="dbEntity">The entity prior to being updated (only if the entity is being updated)</param>
		public virtual bool HandleField(DynamicEntity entity, Column column, string fieldName, JToken value, DynamicEntity dbEntity)
		{
			// False means this pipe did not take the field.
			return false;
		}

		/// <summary>
		/// Called just before the SQL is called for an entity that has been committed to the database
		/// </summary>
		/// <param name="entitiesToInsert">The collection of entities to be inserted</param>
		/// <param name="entitiesToUpdate">The collection of entities to be updated</param>
		/// <param name="aliases">Alias translation information</param>
		public virtual void PostReplaceIDAliases(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate, Dictionary<string, string> aliases) { }

		/// <summary>
		/// Called after the ID aliases have been translated into normal IDs
		/// </summary>
		/// <param name="entitiesToInsert">The collection of entities to be inserted</param>
		/// <param name="entitiesToUpdate">The collection of entities to be updated</param>
		public virtual void PostTranslateAlias(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate) { }

		/// <summary>
		/// Called towards the end of the entity's lifecycle right before the Save Entity Created/Updated events
		/// </summary>
		/// <param name="entity">The entity to process</param>
		/// <param name="dbEntity">The DB entity (only used for edit events)</param>
		public virtual void PostGenerate(DynamicEntity entity, DynamicEntity dbEntity = null) { }

		/// <summary>
		/// Called after the import transaction has been committed (or rolled back)
		/// </summary>
		/// <param name="entitiesToInsert">The collection of entities to be inserted</param>
		/// <param name="entitiesToUpdate">The collection of entities to be updated</param>
		public virtual void AllPostCommit(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate) { }
	}
}
