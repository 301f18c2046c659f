/*
 * Prepares result data during a save. For ResultValue entities with no ValueText field, it fills
 * ValueText from the decimal or float value. After ID aliases are resolved, each inserted
 * ResultEntity-category entity gets the alias R<result set ID minus its first two
 * characters>-<group>-<sequence>. A result set new in this save gets group 1, and an existing one
 * gets its stored LatestGroup plus one, which is written back to it. Both dictionaries are reset
 * on each PostReplaceIDAliases call, before ReplaceIDInResultEntity uses them.
 */
using Oblatec.Core.DataAccess.Queries;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatec.Core.Utils;

namespace Oblatec.Modules.DataUpload.Pipe
{
    public class ResultsPipe : EntityPipe
    {
        Dictionary<string, int> _resultEntityNextValue;
        Dictionary<string, int> _resultEntityGroup;

        public ResultsPipe(SaveEntitiesService saveService)
            : base(saveService)
        {
        }

        public override void PostGenerate(DynamicEntity entity, DynamicEntity dbEntity = null)
        {
            // Continues only for ResultValue entities that lack a ValueText field altogether.
            if (entity.Table.Name != "ResultValue" || entity.HasField("ValueText") || !string.IsNullOrEmpty(entity.Value<string>("ValueText"))) return;

            if (entity.HasField("ValueDecimal"))
            {
                entity["ValueText"] = entity.Value("ValueDecimal").ToString();
            }
            // If both numeric fields are present, ValueFloat wins because it is written last.
            if (entity.HasField("ValueFloat"))
            {
                entity["ValueText"] = entity.Value("ValueFloat").ToString();
            }
        }

        public override void PostReplaceIDAliases(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate, Dictionary<string, string> aliases)
        {
            _resultEntityNextValue = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            _resultEntityGroup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var entity in entitiesToInsert)
            {
                ReplaceIDInResultEntity(aliases, entity, entitiesToInsert, entitiesToUpdate);
            }
        }

        private void ReplaceIDInResultEntity(Dictionary<string, string> aliases, DynamicEntity entity, List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate)
        {
            if (entity.Table.TableCategory != "ResultEntity")
                return;

            var rsIDAlias = entity.Value<string>("resultSetID");
            // The first entity of a result set in this batch fixes its group; later ones reuse
            // that group and only advance the sequence.
            if (!_resultEntityNextValue.ContainsKey(rsIDAlias))
            {
                _resultEntityNextValue[rsIDAlias] = 1;
                var newRs = entitiesToInsert.FirstOrDefault(e => e.Table.FullName == "Assay_ResultSet" && e.ID == rsIDAlias);
                if (newRs != null)
                {
                    newRs["latestGroup"] = 1;
                    _resultEntityGroup[rsIDAlias] = 1;
                }
                else
                {
                    var rsTable = _saveService.Model.FindTable("ResultSet");
                    // IncludeRedacted lets a redacted result set still be found.
                    var rs = _saveService.Adapter.ExecuteQueryDefinition(new QueryDefinition()
                    {
                        View = (View)rsTable,
                        FilterExpression = new QueryDefinition.Filter(new QueryDefinition.Field("ID"), "eq", rsIDAlias),
                        IncludeRedacted = true
                    }, false).Rows[0];

                    var newRsGroup = rs.Value<int>("LatestGroup") + 1;

                    // Note assumption is being made here that the ResultSet will be part of the insert update even in case of it's just latestGroup update.
                    var updatedRsEntity = entitiesToUpdate.FirstOrDefault(e => e.ID == rs.ID && e.Table.FullName == "Assay_ResultSet");
                    // A result set already queued for update gets latestGroup set on that entity
                    // instead of getting a second update.
                    if (updatedRsEntity == null)
                        _saveService.AddUpdateEntity(
                            new DynamicEntity(rsTable)
                            {
                                { "id", rs.ID },
                                { "latestGroup", newRsGroup },
                                { "eClass", "ResultSet" }
                            },
                            addToReturn: true);
                    else
                        updatedRsEntity["latestGroup"] = newRsGroup;

                    _resultEntityGroup[rsIDAlias] = newRsGroup;
                }
            }

            // Alias IDs start with '#' and are resolved through aliases first. E.g. result set
            // "RS1234" with stored LatestGroup 3 gives its new entities "R1234-4-1" and
            // "R1234-4-2", in order.
            var rsIDNotAlias = (rsIDAlias[0] == '#') ? aliases[rsIDAlias] : rsIDAlias;
            aliases[entity.ID] = $"R{rsIDNotAlias.Substring(2)}-{ _resultEntityGroup[rsIDAlias]}-{_resultEntityNextValue[rsIDAlias]}";
            _resultEntityNextValue[rsIDAlias]++;
        }
    }
}
