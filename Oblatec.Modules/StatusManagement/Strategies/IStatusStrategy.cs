/*
 * Decides whether an entity's status may change, optionally toward a named status, and lists
 * allowed statuses per entity or eClass.
 */
using System.Collections.Generic;
using Oblatec.Core.DataAccess;

namespace Oblatec.Modules.StatusManagement.Strategies
{
    public interface IStatusStrategy
    {
        bool CanChangeStatus(object entity);
        bool CanChangeStatusTo(object entity, string newStatus);
        List<string> GetAllowedStatusesForEntity(object entity);
        List<string> GetAllowedStatusesForEClass(string eClass);
    }
}
