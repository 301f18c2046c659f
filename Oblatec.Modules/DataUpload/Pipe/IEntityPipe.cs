/*
 * Defines hooks for a pipe that processes uploaded dynamic entities. The hooks cover permission
 * checks before insert or update, per-field handling, and callbacks after alias translation, ID
 * alias replacement, generation and commit.
 */
using Oblatec.Core.DataAccess;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Oblatec.Modules.DataUpload.Pipe
{
    public interface IEntityPipe
    {
        void CheckUpdatePermissions(Table table, DynamicEntity dbEntity, JObject json);
        void CheckInsertPermissions(Table table, JObject json);
        /// <summary>
        /// Receives the entity being built together with dbEntity, so an implementation can consult
        /// both before returning its result.
        /// </summary>
        bool HandleField(DynamicEntity entity, Column column, string fieldName, JToken value, DynamicEntity dbEntity);
        void PostTranslateAlias(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate);
        void PostReplaceIDAliases(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate, Dictionary<string,string>aliases);
        void PostGenerate(DynamicEntity entity, DynamicEntity dbEntity = null);
        void AllPostCommit(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate);
    }
}
