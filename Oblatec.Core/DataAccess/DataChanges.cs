/*
 * Collects the entities created and the status changes made during one operation, through fluent
 * Add methods that return the same instance for chaining. New entities must have IDs unique within
 * this instance; a repeated ID throws a UserMessageException before the entity is added. Status
 * changes are recorded as given, without any ID check.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Oblatec.Core.Common;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
	public class DataChanges
	{
		public List<NewEntity> NewEntities { get; set; }
		public List<StatusChange> StatusChanges { get; set; }

		/// <summary>
		/// Private and not serialized, so it only covers IDs added through AddNew on this same
		/// instance.
		/// </summary>
		private List<string> idsInUse = new List<string>();
		private void CheckID(string id) {
			if (idsInUse.Contains(id)) throw new UserMessageException("Duplicate ID: " + id);
			idsInUse.Add(id);
		}

        public DataChanges AddNew(Entity entity)
        {
			CheckID(entity.ID);
			NewEntities.Add(new NewEntity(entity));
			return this;
        }

		public DataChanges AddNewList(List<Entity> entities) {
			foreach (Entity entity in entities)
				AddNew(entity);
			return this;
		}

		public DataChanges AddStatusChange(string entityClass, string id, string oldStatus, string newStatus) {
			StatusChanges.Add(new StatusChange {
				EntityClass = entityClass,
				ID = id,
				OldStatus = oldStatus,
				NewStatus = newStatus
			});
			return this;
		}

        public DataChanges()
        {
			NewEntities = new List<NewEntity>();
			StatusChanges = new List<StatusChange>();
        }

		/// <summary>
		/// Serializes only the entity's class and ID; the entity itself is left out by JsonIgnore.
		/// </summary>
		public class NewEntity
        {
			public string EClass { get { return Entity.EClass; } }
			public string ID { get { return Entity.ID; } }

			[JsonIgnore]
			public IBasicEntity Entity { get; set; }

			public NewEntity() { }
			public NewEntity(IBasicEntity entity) { Entity = entity; }
		}

		public class StatusChange
		{
			public string EntityClass { get; set; }
			public string ID { get; set; }
			public string OldStatus { get; set; }
			public string NewStatus { get; set; }

            public StatusChange()
            {
            }
        }
	}
}
