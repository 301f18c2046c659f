/*
 * Runs the post-processing stages of a save by calling every pipe of the owning
 * SaveEntitiesService, in the order of its Pipes collection, and logs each call. Generation for
 * one entity, alias translation, ID alias replacement and post-commit each have their own entry
 * method. Before pipes see translated aliases, inserted entities whose name, barcode or displayID
 * start with '!' get values drawn from a database sequence. After commit, updated User entities
 * are refreshed in the user manager before the pipes run.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Oblatec.Core.Common;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Modules.DataUpload.Pipe;

namespace Oblatec.Modules.DataUpload.Save
{
    public class PostProcessor
    {
        private readonly SaveEntitiesService _saveService;

        public PostProcessor(
                SaveEntitiesService saveService)
        {
            _saveService = saveService;
        }

        public void SinglePostGenerated(
            DynamicEntity entity,
            DynamicEntity dbEntity = null)
        {
            // dbEntity is passed to each pipe as given and is null when the caller omits it.
            foreach (var pipe in _saveService.Pipes)
            {
                _saveService.Logger?.LogTrace("Pipe, SinglePostGenerated: {0}", pipe.GetType().Name);
                pipe.PostGenerate(entity, dbEntity);
            }
        }

        public void AllPostCommit(
            List<DynamicEntity> entitiesToInsert,
            List<DynamicEntity> entitiesToUpdate,
            IOblatecUserManager oblatecUserManager)
        {
            // update user cache.
            if (oblatecUserManager != null)
            {
                // Only updated users are refreshed; users in the insert list are not.
                foreach (var entity in entitiesToUpdate.Where(e => e.Value<string>("eClass") == "User"))
                {
                    oblatecUserManager.Refresh(entity.ID);
                }
            }

            foreach (var pipe in _saveService.Pipes)
            {
                _saveService.Logger?.LogInformation("Pipe, AllPostCommit: {0}", pipe.GetType().Name);
                pipe.AllPostCommit(entitiesToInsert, entitiesToUpdate);
            }
        }

        public void AllPostTranslateAliases(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate)
        {
            // Needs to be done before pipes are processed...
            foreach (var entity in entitiesToInsert)
            {
                // Each of the three fields is resolved on its own, so one entity may draw from up
                // to three sequences.
                SetFromSequence("name", entity, _saveService.Adapter);
                SetFromSequence("barcode", entity, _saveService.Adapter);
                SetFromSequence("displayID", entity, _saveService.Adapter);
            }

            foreach (var pipe in _saveService.Pipes)
            {
                _saveService.Logger?.LogInformation("Pipe, AllPostTranslateAliases: {0}", pipe.GetType().Name);
                pipe.PostTranslateAlias(entitiesToInsert, entitiesToUpdate);
            }
        }

        public void AllPostReplaceIDAliases(Dictionary<string, string> aliases, List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate)
        {
            foreach (var pipe in _saveService.Pipes)
            {
                _saveService.Logger?.LogInformation("Pipe, AllPostReplaceIDAliases: {0}", pipe.GetType().Name);
                pipe.PostReplaceIDAliases(entitiesToInsert, entitiesToUpdate, aliases);
            }
        }

        void SetFromSequence(string field, DynamicEntity entity, IDatabaseAdapter adapter)
        {
            var value = entity.Value<string>(field);
            // Only a value starting with '!' is a sequence reference. For example, '!SampleSeq'
            // names sequence SampleSeq, while an empty or plain value is left as it is.
            if (string.IsNullOrEmpty(value) || value[0] != '!')
                return;

            var sequence = value.Substring(1);
            // The sequence ID goes in as a query parameter, and the check passes only when the
            // count is exactly one.
            var exist = System.Convert.ToInt64(adapter.ExecuteScalar($"SELECT COUNT(*) FROM Core_Sequence WHERE ID = @id", "@id", sequence)) == 1;
            if (exist)
            {
                // One ID is requested per call, and it replaces the '!' reference in the field, so
                // each referencing entity takes its own value.
                var ids = adapter.CreateIDs(new List<CreatedIDs>() { new CreatedIDs() { Count = 1, SequenceID = sequence } });
                entity[field] = ids[0].Get(0);
            }
            else
            {
                // A missing sequence stops the save of the whole batch with a user-facing message.
                throw new UserMessageException(ErrorCode.EntityInvalidProperties,
                        "Sequence not found: " + sequence,
                        "Create the sequence or choose another one and try again.");
            }
        }
    }
}
