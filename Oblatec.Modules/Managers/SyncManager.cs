/*
 * Moves entities between this instance and JSON files in a sync folder. Export runs GetEntities,
 * which queries one eClass and turns each row into a portable form tagged with this instance's
 * origin, and then SaveToLocalFile writes the list. Import reads a file with
 * GetEntitiesFromLocalFile and passes the list to LoadEntities. LoadEntities renames entities if
 * asked, matches them against stored rows of the same eClass, refuses overwrites that were not
 * allowed, and then saves updates before inserts. File access goes through ResolveLocalPath, and
 * saving runs through one SaveEntitiesService built in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.DataAccess.Queries.Definitions;
using Oblatec.Core.Settings;
using Oblatec.Modules.DataUpload;

namespace Oblatec.Modules.Managers
{
    public class SyncManager
    {
        private readonly IDataAccessManager _dam;
        private readonly OblatecSettings.InstanceSettings _instance;
        private readonly Datamodel _model;
        private readonly SaveEntitiesService _saveEntities;
        /// <summary>
        /// The path is relative to the process working directory, so the folder's real location
        /// depends on where the host starts.
        /// </summary>
        private readonly string _base = "../sync/";

        public SyncManager(SettingsRepository settings, IDataAccessManager dam, Datamodel model, ICurrentUserAccessor currentUserAccessor)
        {
            _instance = settings.GetInstanceSettings();
            _dam = dam;
            _model = model;
            // The saves through _saveEntities run as an admin service identity, held by an
            // accessor of their own, so the request's current user stays as it is.
            var serviceUserAccessor = new ServiceUserAccessor { CurrentUser = new CurrentUser(new User { ID = "SEED-SERVICE", DepartmentID = "SEED-SERVICE", Name = "SEED-SERVICE", Type = "SEED-SERVICE", IsAdmin = true, IsActive = true }, null) };
            _saveEntities = new SaveEntitiesService(dam, model, serviceUserAccessor, settings,null,null,null,null);

            // Ensure directory is available
            if (!Directory.Exists(_base))
                Directory.CreateDirectory(_base);
        }

        public List<DynamicEntity> GetEntities(string eClass, dynamic datasetQuery = null)
        {
            using (IDatabaseAdapter adapter = _dam.CreateAdapter())
            {
                QueryFromJSON query = new QueryFromJSON(_model, eClass, datasetQuery, null);
                // Leaves the access type column out of the queried rows before they are
                // transformed for export.
                query.IncludeAccessTypeColumn = false;
                
                return TransformProperties(adapter.ExecuteQueryDefinition(query, false).Rows);
            }
        }

        public void SaveToLocalFile(List<DynamicEntity> rows, string filename)
        {
            filename = ResolveLocalPath(filename);
            // Serialises the rows as indented JSON and overwrites any file already at that name.
            System.IO.File.WriteAllText(filename, JsonConvert.SerializeObject(rows, Formatting.Indented));
        }

        public List<string> GetFiles()
        {
            // Returns bare file names from the top level of the folder, the form ResolveLocalPath
            // expects to be given back.
            return Directory.GetFiles(_base).Select(Path.GetFileName).ToList();
        }

        public List<DynamicEntity> GetEntitiesFromLocalFile(string filename)
        {
            filename = ResolveLocalPath(filename);

            return JsonConvert.DeserializeObject<List<DynamicEntity>>(System.IO.File.ReadAllText(filename));
        }

        private string ResolveLocalPath(string filename)
        {
            // Normalises the folder to an absolute path ending in a separator, so the prefix test
            // below cannot accept a sibling folder such as one named sync2.
            var baseDir = Path.GetFullPath(_base);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDir += Path.DirectorySeparatorChar;

            // A null name becomes empty. GetFullPath collapses any "..", so "a.json" resolves
            // inside the folder while "../a.json" resolves outside it and is rejected.
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, filename ?? string.Empty));
            // Rejects any path outside the folder, and also the folder itself, which is what an
            // empty name resolves to.
            if (!fullPath.StartsWith(baseDir, StringComparison.Ordinal) || fullPath.Length == baseDir.Length)
                throw new UserMessageException(ErrorCode.InputInvalid, "The file name supplied is not valid.", "Supply the name of a file in the sync folder.");

            return fullPath;
        }

        public dynamic LoadEntities(List<DynamicEntity> entities, List<string> overrideNames = null, Dictionary<string,string> mapNames = null, bool? overrideAll = false)
        {
            // Renaming happens first, so both the existence lookup and the saved rows use the
            // mapped names.
            if (mapNames != null)
                MapNames(entities, mapNames);
        
            using (IDatabaseAdapter adapter = _dam.CreateAdapter())
            {
                // Get existing matching entities by eClass and name
                var existingEntities = GetExistingEntities(adapter, entities);

                var newEntities = new List<DynamicEntity>();
                var updateEntities = new List<DynamicEntity>();

                // Split into new and existing based on name or ID match (case insensitive)
                foreach (DynamicEntity entity in entities)
                {
                    // Matches within the same eClass by name or by a non-empty id, ignoring case.
                    // Stored rows were fetched by name only, so an id match is found only for a
                    // row whose name was also in the incoming list.
                    var match = existingEntities.FirstOrDefault(ee =>
                        ((ee.Value<string>("name").Equals(entity.Value<string>("name"), StringComparison.OrdinalIgnoreCase)) || 
                        (!string.IsNullOrEmpty(ee.Value<string>("id")) && ee.Value<string>("id").Equals(entity.Value<string>("id"), StringComparison.OrdinalIgnoreCase))) && 
                         ee.Value<string>("eClass").Equals(entity.Value<string>("eClass"), StringComparison.OrdinalIgnoreCase));

                    if (match != null)
                    {
                        // The incoming entity takes the stored row's id and, where the view has
                        // one, its version, and is then treated as an update.
                        entity["id"] = match["id"];
                        if (match.ContainsKey("version"))
                            entity["version"] = match["version"];
                        
                        updateEntities.Add(entity);
                    }
                    else
                        newEntities.Add(entity);
                }

                // Ensure existing entities are overridden/mapped if overrideAll not true
                if (!overrideAll.Value && existingEntities.Count > 0)
                {
                    // Unless overrideAll is set, the whole load is rejected before anything is
                    // written. It goes ahead only when overrideNames contains the name of every
                    // existing entity.
                    if (overrideNames == null || !existingEntities.All(e => overrideNames.Any(n => e.Value<string>("name").Equals(n, StringComparison.InvariantCultureIgnoreCase))))
                        throw new UserMessageException(ErrorCode.InputInvalid, "One or more entities with the names supplied were already found.", "Set the settings.overrideAll, settings.overrideNames or settings.mapNames.");
                }

                // Insert new and update existing
                var updatedEntities = UpdateRows(updateEntities);
                // Updates are saved before inserts, each batch in its own Save call.
                var createdEntities = InsertRows(newEntities);

                return new
                {
                    updated = updatedEntities,
                    created = createdEntities
                };
            }
        }

        private List<DynamicEntity> InsertRows(List<DynamicEntity> entities)
        {
            // Wraps the list as a JSON object with a single entities array and saves it in sync
            // mode; UpdateRows sends its list the same way.
            return _saveEntities.Save(JObject.Parse(JsonConvert.SerializeObject(new {
                entities
            })), new SaveEntitiesService.Options { SyncMode = true });
        }

        private List<DynamicEntity> UpdateRows(List<DynamicEntity> entities)
        {
            return _saveEntities.Save(JObject.Parse(JsonConvert.SerializeObject(new
            {
                entities
            })), new SaveEntitiesService.Options { SyncMode = true });
        }

        private List<DynamicEntity> GetExistingEntities(IDatabaseAdapter adapter, List<DynamicEntity> entities)
        {
            var existingEntities = new List<DynamicEntity>();

            // Groups by upper-cased eClass, so differently cased spellings share one query. The
            // stored rows carry the view's own name as eClass, and later comparisons ignore case.
            foreach (var eClass in entities.Select(e => e.Value<string>("eClass").ToUpperInvariant()).Distinct())
            {       
                var view = _model.FindView(eClass);

                var columns = new List<string> { "ID", "Name" };
                var hasVersion = false;
              
                // Version is selected only when the view has that column, and hasVersion tells the
                // reader loop whether column 2 exists.
                if (view.Columns.ContainsName("Version"))
                {
                    columns.Add("Version");
                    hasVersion = true;
                }

                var names = entities.Where(e => e.Value<string>("eClass").ToUpperInvariant() == eClass).Select(e => e.Value<string>("name")).ToArray();
                // Builds one placeholder per name: with two names the clause reads WHERE Name IN
                // (@C0, @C1).
                var sql = $"SELECT " + string.Join(", ", columns) + $" FROM {view.FullName} WHERE Name IN (" + string.Join(", ", Enumerable.Range(0, names.Length).Select(c => "@C" + c)) + ")";
                var parameters = new List<object>();
                for (int i = 0; i < names.Length; i++)
                {
                    // The array is built as pairs, a FieldParameter for the placeholder followed
                    // by its value, giving @C0, name0, @C1, name1.
                    parameters.Add(new QueryDefinition.FieldParameter {Name = "@C" + i, DbType = DbType.StringFixedLength});
                    parameters.Add(names[i]);
                }
                
                using (var reader = adapter.ExecuteReader(sql, parameters.ToArray()))
                {
                    while (reader.Read())
                    {
                        var entity = new DynamicEntity();
                        entity.ID = reader.GetString(0);
                        entity["name"] = reader.GetString(1);
                        if (hasVersion)
                            entity["version"] = reader.GetInt32(2);
                        entity["eClass"] = view.Name;
                        
                        existingEntities.Add(entity);
                    }
                }
            }


            return existingEntities;
        }

        private void MapNames(List<DynamicEntity> entities, Dictionary<string, string> mapNames)
        {
            foreach (DynamicEntity entity in entities)
            {
                // Renames only names found as keys, using the dictionary's own comparer; with
                // {"Old": "New"} an entity named Old becomes New and the others keep their names.
                if (mapNames.ContainsKey((string)entity["name"]))
                    entity["name"] = mapNames[(string)entity["name"]];
            }
        }


        private List<DynamicEntity> TransformProperties(List<DynamicEntity> rows)
        {
            var sourced = new List<DynamicEntity>();

            // Drops this instance's identity, audit, ownership, ordering and prior external
            // fields, so exported rows carry none of the source's local keys.
            var ignoreProps = new List<string>
            {
                "id", "createdDate", "createdUtc", "createdBy", "modifiedDate", "modifiedUtc", "modifiedBy", "version",
                "externalSystem", "externalVersion", "externalID", "externalURI", "parentID", "sortIndex",
                "userID", "departmentID"
            };

            foreach (var row in rows)
            {
                // Each exported row records where it came from: externalSystem is this instance's
                // URIBase and externalID is the source row's id. The externalVersion added below
                // holds the source version when there is one.
                var newRow = new DynamicEntity {{"externalSystem", _instance.URIBase}, {"externalID", row["id"]}};
                
                if (row.ContainsKey("version"))
                    newRow.Add("externalVersion", row["version"]);

                
                foreach (var prop in row.Keys.Where(k => !ignoreProps.Contains(k)))
                {
                    newRow.Add(prop, row[prop]);
                }

                sourced.Add(newRow);
            }

            return sourced;
        }

        /// <summary>
        /// Holds the user of the sync saves alone, apart from the request's current user.
        /// </summary>
        private class ServiceUserAccessor : ICurrentUserAccessor
        {
            public CurrentUser CurrentUser { get; set; }
        }
    }
}
