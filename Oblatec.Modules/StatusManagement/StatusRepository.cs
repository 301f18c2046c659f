/*
 * Changes the status of stored entities and reports which statuses a class or entity may take,
 * with the permission checks handed to a status strategy. Update turns its payload into a list of
 * updates and fetches each entity through a context created per repository. It skips entities the
 * strategy refuses, sets the new status, runs a cascade chosen by entity class, and saves
 * everything once at the end. The repository owns that context and releases it in Dispose.
 */
using Newtonsoft.Json.Linq;
using Oblatec.Core;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Entities;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Modules.StatusManagement.Strategies;

namespace Oblatec.Modules.StatusManagement
{
    public class StatusRepository : IDisposable
    {
        private readonly IDataAccessManager _dam;
        private readonly Datamodel _model;
        private readonly OblatecDBContext _db;
        private readonly IStatusStrategy _statusStrategy;
        /// <summary>
        /// The strategy is fixed to DefaultStrategy here, so every allowed-status and permission
        /// check in this class goes through it.
        /// </summary>
        public StatusRepository(IDataAccessManager dam, Datamodel model, ICurrentUserAccessor currentUserAccessor)
        {
            _dam = dam;
            _model = model;
            _db = _dam.CreateEFContext();

            _statusStrategy = new DefaultStrategy(dam, currentUserAccessor);
        }
        /// <summary>
        /// Without an id, the strategy answers for the class as a whole. With an id, the entity is
        /// loaded first so the answer can depend on its state. A null result becomes an empty list,
        /// so callers never receive null.
        /// </summary>
        public List<string> GetAllowedStatuses(string eClass, string id = null)
        {
            List<string> statuses = null;
            if (string.IsNullOrEmpty(id))
                statuses = _statusStrategy.GetAllowedStatusesForEClass(eClass);
            else
            {
                var entity = _db.FetchEntity(eClass, id);
                statuses = _statusStrategy.GetAllowedStatusesForEntity(entity);
            }
            if (statuses == null) return new List<string>();
            return statuses;
        }

        public class StatusUpdate
        {
            public string ID { get; set; }
            public string EClass { get; set; }
            public string NewStatus { get; set; }
        }

        /// <summary>
        /// Accepts a JToken (read as a list of updates), a single StatusUpdate or a
        /// List&lt;StatusUpdate&gt;, and throws for anything else. It always returns null.
        /// </summary>
        public object Update(dynamic payload)
        {
            List<StatusUpdate> statusUpdates;
            if (payload is JToken)
                statusUpdates = ((JToken)payload).ToObject<List<StatusUpdate>>();
            else if (payload is StatusUpdate)
            {
                statusUpdates = new List<StatusUpdate>();
                statusUpdates.Add(payload);
            }
            else if (payload is List<StatusUpdate>)
                statusUpdates = (List<StatusUpdate>)payload;
            else
                throw new Exception("Invalid payload type");
            foreach (var statusUpdate in statusUpdates)
            {
                var entity = _db.FetchEntity(statusUpdate.EClass, statusUpdate.ID);

                // Updates the strategy rejects are skipped without error, so the rest of the batch
                // still applies.
                if (!_statusStrategy.CanChangeStatus(entity) || !_statusStrategy.CanChangeStatusTo(entity, statusUpdate.NewStatus))
                    continue;

                // Update the entity
                entity.Status = statusUpdate.NewStatus;

                // Status change cascade
                switch (entity.EClass)
                {
                    case "Plate":
                        ProcessPlateCascade((Plate)entity);
                        break;
                    case "Step":
                        ProcessStepCascade((Step)entity);
                        break;
                    case "Experiment":
                        ProcessExperimentCascade((Experiment)entity);
                        break;
                    case "Request":
                        ProcessRequestCascade((Request)entity);
                        break;
                }

            }
            // A single save after the loop stores the status changes and their cascades together.
            // If anything throws before this line, nothing is written.
            _db.SaveChanges();
            return null;
        }

        void ProcessRequestCascade(Request request)
        {
            // Only the Completed and Canceled statuses cascade; any other request status leaves
            // linked entities untouched.
            if (request.Status != "Completed" && request.Status != "Canceled")
                return;
            // Joins the cross-references from this request to the collections they point at,
            // giving every item in those collections.
            var result = _db.XRefs
                .Join(_db.CollItems, xr => xr.ToID, ci => ci.CollectionID, (xr, ci) => new { xr, ci })
                .Where(h => h.xr.FromID == request.ID)
                .Select(h => h.ci)
                .ToList();
            foreach (CollItem ci in result)
            {
                PrimaryEntity refEntity = _db.FetchEntity(ci.EntityClass, ci.EntityID);
                // Items whose numeric status is below 10 keep their status. For example, an item
                // at 12 takes the request's status.
                if (!(Status.Numeric(refEntity.Status) < 10))
                    refEntity.Status = request.Status;
            }
        }

        /// <summary>
        /// Returns early when the status is unchanged, so the step cascade only runs on a real
        /// change.
        /// </summary>
        private void SetStepStatus(Step step, string newStatus)
        {
            if (step.Status == newStatus)
                return;

            step.Status = newStatus;
            ProcessStepCascade(step);
        }

        void ProcessStepCascade(Step step)
        {
        }

        void ProcessExperimentCascade(Experiment exp)
        {
        }

        void ProcessPlateCascade(Plate plate)
        {

        }

        /// <summary>
        /// Disposes the context made in the constructor; the repository cannot be used after this.
        /// </summary>
        public void Dispose()
        {
            _db.Dispose();
        }
    }
}
