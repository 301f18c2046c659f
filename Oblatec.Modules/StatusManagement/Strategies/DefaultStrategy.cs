using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;
using System.Collections.Generic;
using System.Linq;

namespace Oblatec.Modules.StatusManagement.Strategies
{
    /// <summary>
    /// Status rules for lab records. Only Experiment and ResultSet get ownership checks; every
    /// other class may change status freely.
    /// </summary>
    public class DefaultStrategy : IStatusStrategy
    {
        private readonly IDataAccessManager _dam;
        private readonly ICurrentUserAccessor _currentUserAccessor;

        public DefaultStrategy(IDataAccessManager dam, ICurrentUserAccessor currentUserAccessor)
        {
            _dam = dam;
            _currentUserAccessor = currentUserAccessor;
        }

        /// <summary>
        /// Returns all allowed statuses for a given entity based on the entity's default-status and inheritanced status type
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public List<string> GetAllowedStatusesForEntity(dynamic entity)
        {
            // Returns null, not an empty list, when the user may not change the status, so callers
            // must check for null.
            if (!CanChangeStatus(entity))
                return null;

            // Each call builds a new list, so the removals and the add below never leak into other
            // calls.
            var allowedStatuses = GetAllowedStatusesForEClass(entity.EClass);

            switch (entity.EClass)
            {
                case "Experiment":
                    // only the scientist can approve or complete an experiment that has not yet reached that level
                    if (entity.ScientistID != _currentUserAccessor.CurrentUser.ID && Core.Status.Numeric(entity.Status) < 80)
                    {
                        // Only below numeric level 80. Once the experiment has reached it, other
                        // users keep these options.
                        allowedStatuses.Remove("Approved");
                        allowedStatuses.Remove("Completed");
                    }
                    break;
            }

            // the current status is always part of the allowed statuses
            if (!allowedStatuses.Contains(entity.Status))
            {
                // Appended at the end, so the list order is no longer the workflow order. This
                // also keeps a status outside the class list, such as a legacy one, selectable.
                allowedStatuses.Add(entity.Status);
            }

            return allowedStatuses;
        }

        public List<string> GetAllowedStatusesForEClass(string eClass)
        {
            // Fallback for unknown classes, which have no Pending or Approved.
            var allowedStatus = new List<string>() { "Canceled", "Initial",
                "Planned", "InProgress", "Completed"};

            switch (eClass)
            {
                case "Request":
                    allowedStatus = new List<string>() { "Canceled", "Sent", "Received", "Planned",
                                                         "InProgress", "Pending", "Approved", "Completed"};
                    break;
                case "Experiment":
                case "ResultSet":
                case "Step":
                    allowedStatus = new List<string>() { "Canceled", "Initial", "Planned",
                                                         "InProgress", "Pending", "Approved", "Completed"};
                    break;
                default:
                    break;
            }

            return allowedStatus;
        }

        /// <summary>
        /// Returns true if the person can change the status of the entity
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public bool CanChangeStatus(dynamic entity)
        {
            // Non-experiment entities are never restricted here.
            if (entity.EClass == "Experiment")
            {
                // a completed experiment can only be changed by its scientist
                if (entity.Status == "Completed")
                    return entity.ScientistID == _currentUserAccessor.CurrentUser.ID;

                // users that are neither analyst nor scientist must own a step of the experiment
                if (entity.AnalystID != _currentUserAccessor.CurrentUser.ID && entity.ScientistID != _currentUserAccessor.CurrentUser.ID)
                {
                    // The context is disposed right after the single existence check.
                    using (var db = _dam.CreateEFContext())
                    {
                        var experimentID = entity.ID as string;
                        if (!db.Steps.Any(x => x.ExperimentID == experimentID && x.AnalystID == _currentUserAccessor.CurrentUser.ID))
                            return false;
                    }
                }
            }

            return true;
        }

        public bool CanChangeStatusTo(dynamic entity, string newStatus)
        {
            // Approval guarding applies only to these two classes. Their owner comparison uses
            // ScientistID, so the entity must expose it.
            if (entity.EClass != "Experiment" && entity.EClass != "ResultSet")
                return true;

            // passing the approved status is reserved for the scientist
            if (Core.Status.Passing("Approved", entity.Status, newStatus))
                return entity.ScientistID == _currentUserAccessor.CurrentUser.ID;

            return true;
        }
    }
}
