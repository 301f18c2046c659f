/*
 * Entity Framework context that picks its database provider from settings, issues prefixed
 * sequence IDs, reaches DbSets by entity name through reflection, and stamps audit data on each
 * save. SaveChanges first records which PrimaryEntity statuses changed. SaveRows then stamps
 * creation or modification audit and bumps versions before the base save. Only after a successful
 * save are the status changes published on the event bus. The bus, the settings and the current
 * user are taken once at construction and shared by all these steps.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatec.Core.Settings;
using Oblatec.Core.Common.Models;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.Entities;
using Oblatec.Core.Utils;
using Oblatec.Modules.Events;

namespace Oblatec.Core.DataAccess {

    public class BaseDBContext : DbContext
	{
        protected readonly IEventBus _bus;
		protected readonly OblatecSettings _settings;
		/// <summary>
		/// Read once from the accessor in the constructor, so every save by this context is audited
		/// under that same user.
		/// </summary>
		protected readonly CurrentUser _currentUser;

		public BaseDBContext(IEventBus bus, OblatecSettings settings, ICurrentUserAccessor currentUserAccessor)
		{
            _bus = bus;
			_settings = settings;
			_currentUser = currentUserAccessor.CurrentUser;
			if (EnvUtils.IsDevelopmentEnvironment) {
				this.LogToConsole();
            }
        }

		protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
		{
			// A DBMS value other than these two leaves the options builder without a provider.
			switch(_settings.Database.DBMS)
            {
				case "SQLITE":
					optionsBuilder.UseSqlite(_settings.ConnectionString);
					break;
				case "SQLSERVER":
					optionsBuilder.UseSqlServer(_settings.ConnectionString);
					if (EnvUtils.IsDevelopmentEnvironment)
					{
						optionsBuilder.EnableSensitiveDataLogging();
					}
					break;
            }
		}

		public DbSet<Sequence> Sequences { get; set; }

		/// <summary>
		/// Formats the sequence's next value, left-padded with zeros to MinDigits and prefixed,
		/// then advances NextValue on the tracked entity, which is persisted only by a later
		/// SaveChanges. Example: Prefix "S", NextValue 42 and MinDigits 5 give "S00042" and leave
		/// NextValue at 43. Single throws unless exactly one sequence has the ID.
		/// </summary>
		public string CreateID(string sequenceID)
		{
			Sequence s = Sequences.Single(x => x.ID == sequenceID);
			string result = s.NextValue.ToString();
			while (result.Length < s.MinDigits)
				result = "0" + result;
			result = s.Prefix + result;
			s.NextValue += 1;
			return result;
		}

		/// <summary>
		/// Uses the sequence named after the type plus "ID", so a type Sample would use sequence
		/// "SampleID".
		/// </summary>
		public string CreateID<T>() where T : IBasicEntity
		{
			return CreateID(typeof(T).Name + "ID");
		}

        public IQueryable<dynamic> GetDbSet(string entityName)
        {
            // The default plural appends "s"; the cases below cover names whose DbSet property is
            // spelled otherwise, and ResultDataSeries keeps its name unchanged.
            string pluralName = entityName + "s";
            switch(entityName)
            {
                case "RequestInbox":
                    pluralName = "RequestInboxes";
                    break;
                case "ResultDataSeries":
                    pluralName = "ResultDataSeries";
                    break;
                case "ResultAbSeqAnalysis":
                    pluralName = "ResultAbSeqAnalyses";
                    break;
				case "ResultMSQuantity":
					pluralName = "ResultMSQuantities";
					break;
				case "Batch":
					pluralName = "Batches";
					break;
                case "ValEntry":
					pluralName = "ValEntries";
					break;
				
            }
            // Looks up the property on the runtime type, so DbSets declared in derived contexts
            // are found too.
            var prop = this.GetType().GetProperty(pluralName);
            if (prop == null) throw new Exception("Missing DbSet: " + pluralName);
            return (IQueryable<dynamic>)prop.GetValue(this);
        }

        public void AddRow(dynamic row)
        {
            // The runtime class name of the row selects its DbSet, and the dynamic Add dispatches
            // to that set's typed Add.
            string entityName = row.GetType().Name;
            dynamic dbSet = GetDbSet(entityName);
            dbSet.Add(row);
        }

        public void AddRows(IEnumerable<dynamic> rows)
        {
            foreach (var row in rows)
                AddRow(row);
        }

        /// <summary>
        /// Every saved entity whose status changed is reported on the bus as an EntityUpdateEvent,
        /// with its status before and after.
        /// </summary>
        public override int SaveChanges()
        {
            // Collected before saving because the base save resets tracked states and original
            // values, after which the old status could no longer be read.
            var statusChanges = ChangeTracker.Entries<PrimaryEntity>()
                .Where(e => e.State == EntityState.Modified && e.Property(x => x.Status).IsModified)
                .Select(e => new EntityUpdateEvent { Entity = e.Entity, StatusBefore = (string)e.Property(x => x.Status).OriginalValue, StatusAfter = e.Entity.Status })
                .ToList();
            var saved = SaveRows();
            foreach (var statusChange in statusChanges)
                _bus?.SendAsync(statusChange).GetAwaiter().GetResult();
            return saved;
        }

        private int SaveRows()
        {
            foreach (var entry in this.ChangeTracker.Entries())
            {
				// Every tracked entity must implement IDataRow; any other entity makes this cast
				// throw.
				var row = (IDataRow)entry.Entity;
                if (entry.State == EntityState.Added)
                {
					row.CreatedAudit(_currentUser);
				}
				else if (entry.State == EntityState.Modified)
				{
					row.ModifiedAudit(_currentUser);
					if (row is AuditedRow record)
                    {
                        record.Version++;
                    }
				}
			}
			return base.SaveChanges();
        }
	}
}
