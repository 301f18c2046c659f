/*
 * Defines the bus message, which carries the saving user and a path to a JSON file, and the shape
 * that file is read into as new, updated and earlier entities.
 */
using Oblatec.Core;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Queries;
using System.Collections.Generic;

namespace Oblatec.Modules.Events
{
    public class EntitiesSavedEvent
    {
        public CurrentUser User { get; set; }
        public string EntitiesPath { get; set; }
    }

    public class SavedEntities
    {
        public List<DynamicEntity> Updated { get; set; }
        public List<DynamicEntity> New { get; set; }
        public List<DynamicEntity> Old { get; set; }
    }
}
