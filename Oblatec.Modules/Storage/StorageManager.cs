/*
 * Manages storage locations and moves entities between them. Reads run OData-style queries on the
 * Location table. Each returned row gets an available count, which is its capacity minus the
 * PnS_Sample rows stored there, and a display name built by walking up the parent chain. Insert
 * saves new locations through the save service and then fills in empty hierarchy tags. Check-in
 * and check-out first validate the items and load each one's current location from the database.
 * They then save StorageTransaction records and the items' new locationID together in one save
 * call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Oblatec.Core;
using Oblatec.Core.Common;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.DataAccess.Queries.Definitions;
using Oblatec.Modules;
using Oblatec.Modules.DataUpload;

namespace Oblatec.Modules.Storage
{
    /// <summary>
    /// This module allows to manage locations and items in locations.
    /// </summary>
    public class StorageManager
    {
        private readonly SaveEntitiesService _saveEntities;
        private readonly IDataAccessManager _dam;
        private readonly Datamodel _model;

        public StorageManager(SaveEntitiesService saveEntities, IDataAccessManager dam, Datamodel model)
        {
            _saveEntities = saveEntities;
            _dam = dam;
            _model = model;
        }

        private const string CHECK_IN = "CheckIn";
        private const string CHECK_OUT = "CheckOut";

        /// <summary>
        /// Counts PnS_Sample rows stored in a location; SetExtraProperties subtracts this from
        /// capacity to get the free space.
        /// </summary>
        private const string SQL_COUNT = @"SELECT COUNT(*) FROM PnS_Sample WHERE locationID = @locationID";

        /// <summary>
        /// Every row gets availability and a display name. Each parent lookup shares the same
        /// adapter.
        /// </summary>
        public QueryResult GetAll(IEnumerable<KeyValuePair<String, Microsoft.Extensions.Primitives.StringValues>> queryParams = null)
        {
            // Create query
            var qd = new QueryFromODataURL(this._model, "Location", queryParams);

            using (var adapter = this._dam.CreateAdapter())
            {
                // Execute query
                var qr = adapter.ExecuteQueryDefinition(qd);
                // The map is seeded with every row already returned, so a location whose parent is
                // in the same result set gets its name without another database query.
                var map = qr.Rows.ToDictionary(r => r.ID, r => r);
                foreach (var location in qr.Rows)
                {
                    SetExtraProperties(adapter, location);
                    location["displayName"] = GetDisplayName(adapter, location, map);
                }

                return qr;
            }
        }

        /// <summary>
        /// Throws if the ID is empty or matches no location. The returned entity has the same extra
        /// fields that GetAll adds.
        /// </summary>
        public DynamicEntity Get(string locationID)
        {
            if (String.IsNullOrEmpty(locationID))
                throw new UserMessageException(ErrorCode.Generic, "LocationID cannot be null");

            // Create query
            var qd = new QueryFromODataURL(this._model, "Location", new List<KeyValuePair<String, Microsoft.Extensions.Primitives.StringValues>>
            {
                new KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>(("$filter"), ("ID eq '" + locationID.Replace("'", "''") + "'"))  // Operator 'eq'
            });

            using (var adapter = this._dam.CreateAdapter())
            {
                // Execute query
                var queryResult = adapter.ExecuteQueryDefinition(qd);
                if (queryResult.Count == 0)
                    throw new UserMessageException(ErrorCode.CanNotFindPathToExecute);
                var location = queryResult.Rows[0];
                SetExtraProperties(adapter, location, true);
                // An empty map is passed, so the whole parent chain is loaded by the first
                // GetParents call inside GetDisplayName.
                location["displayName"] = GetDisplayName(adapter, location, new Dictionary<string, DynamicEntity>());

                return location;
            }
        }

        /// <summary>
        /// Returns the given location followed by all of its ancestors, nearest first, as the
        /// recursive query climbs the LocationID links. A passed-in adapter is left open for the
        /// caller; one created here is disposed before returning.
        /// </summary>
        public List<DynamicEntity> GetParents(string locationID, IDatabaseAdapter adapter = null)
        {
            var createAdapter = false;
            if (adapter == null)
            {
                adapter = this._dam.CreateAdapter();
                createAdapter = true;
            }

            var parents = new List<DynamicEntity>();

            // The anchor row is the location itself. Each recursive step joins the next parent
            // through the child's LocationID until a row has no parent.
            using (var dr = adapter.ExecuteReader(@"
                WITH Locations (ID, LocationID, Name, Description) AS (
                    SELECT ID, LocationID, Name, Description FROM PnS_Location WHERE ID = @id
                        UNION ALL
                    SELECT parent.ID, parent.LocationID, parent.Name, parent.Description
                        FROM PnS_Location parent
                        JOIN Locations child ON parent.ID = child.LocationID
                )
                SELECT * FROM Locations", "@id", locationID))
            {
                while (dr.Read())
                {
                    var location = new DynamicEntity();
                    // Column positions follow the CTE column list: 0 ID, 1 LocationID, 2 Name, 3
                    // Description.
                    location.ID = dr.GetString(0);                              // ID
                    location["name"] = dr.GetString(2);
                    location["description"] = dr.IsDBNull(3) ? null : dr.GetString(3);
                    location["locationID"] = dr.IsDBNull(1) ? null : dr.GetString(1);

                    parents.Add(location);
                }
            }

            if (createAdapter)
                adapter.Dispose();

            return parents;
        }

        /// <summary>
        /// Sets available to null when no capacity is stored. Otherwise it is capacity minus the
        /// stored sample count, e.g. capacity 10 with 7 samples gives 3. A negative result is kept
        /// as is.
        /// </summary>
        private void SetExtraProperties(IDatabaseAdapter adapter, DynamicEntity location, bool includeItems = false)
        {
            // Figure out availability if capacity is specified
            var count = (int)(dynamic)adapter.ExecuteScalar(SQL_COUNT, "@locationID", location.ID);
            location["available"] = null;
            if (location.Value("capacity") != null)
                location["available"] = location.Value<int>("capacity") - count;
        }

        /// <summary>
        /// Builds a path such as "Lab A &gt; Shelf 2" by prefixing each parent's label to the name
        /// built so far. Description replaces name whenever it is non-empty.
        /// </summary>
        private string GetDisplayName(IDatabaseAdapter adapter, DynamicEntity location, Dictionary<string, DynamicEntity> locationMap, string displayName = null)
        {
            var name = location.Value<string>("name");
            var description = location.Value<string>("description");

            if (!String.IsNullOrEmpty(description))
                name = description;

            if (displayName == null)
            {
                displayName = name;
            }
            else
            {
                // On recursion the parent's label goes in front. For example, "Shelf 2" under a
                // parent described as "Lab A" becomes "Lab A > Shelf 2".
                displayName = name + " > " + displayName;
            }

            var locationId = location.Value<string>("locationID");
            if (!String.IsNullOrEmpty(locationId))
            {
                // A missing parent triggers one GetParents call, which caches the parent and all
                // of its ancestors. Later levels of the recursion then find their parent in the
                // map.
                if (!locationMap.ContainsKey(locationId))
                {
                    // Get all parents at once instead of doing multiple lookups
                    foreach (var p in this.GetParents(locationId, adapter))
                        locationMap[p.ID] = p;
                }

                // If the parent still cannot be found, the recursion stops and the name built so
                // far is returned.
                if (locationMap.ContainsKey(locationId))
                {
                    displayName = GetDisplayName(adapter, locationMap[locationId], locationMap, displayName);
                }
            }
            return displayName;
        }

        /// <summary>
        /// Each input must have no eClass or an eClass equal to "location" in any case; the value
        /// is then set to "Location". The save skips table permission checks. Saved entities come
        /// back with empty hierarchy tags filled in.
        /// </summary>
        public List<DynamicEntity> Insert(IEnumerable<DynamicEntity> inputLocations)
        {
            foreach (var location in inputLocations)
            {
                var eClass = location.Value<string>("eClass");
                if (!String.IsNullOrEmpty(eClass) && !eClass.Equals("location", StringComparison.OrdinalIgnoreCase))
                    throw new UserMessageException(ErrorCode.GenericValidation, "Only entities with eClass 'Location' allowed.");

                location["eClass"] = "Location";
            }

            using (var adapter = this._dam.CreateAdapter())
            {
                if (inputLocations.Any(il => !String.IsNullOrEmpty(il.ID)))
                {
                    var queryResult = adapter.ExecuteQueryDefinition(new QueryFromODataURL(this._model, "Location", new List<KeyValuePair<String, Microsoft.Extensions.Primitives.StringValues>>
                    {
                        new KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>(("$filter"), ("ID in (" + String.Join(",", inputLocations.Select(il => "'" + il.ID?.Replace("'", "''") + "'")) + ")"))
                    }));
                }

                var result = _saveEntities.Save(JObject.FromObject(new
                {
                    Entities = inputLocations
                }), new SaveEntitiesService.Options { IgnoreTablePermissionCheck = true });

                UpdateNullTags(adapter, result);

                return result;
            }
        }

        /// <summary>
        /// Only saved entities that have both a name and an empty hierarchyTag are changed. The tag
        /// is copied from the name on the returned entity and written back through a Modified
        /// entity that carries just the ID and the tag.
        /// </summary>
        private void UpdateNullTags(IDatabaseAdapter adapter, List<DynamicEntity> result)
        {
            var tagUpdates = new List<DynamicEntity>();
            foreach (var input in result.Where(r => r.HasField("name") && r.HasField("hierarchyTag") && String.IsNullOrEmpty(r.Value<string>("hierarchyTag"))))
            {
                var tagUpdate = new DynamicEntity(input.Table, DynamicEntity.EntityState.Modified);
                input["hierarchyTag"] = input["name"];
                
                tagUpdate["hierarchyTag"] = input["hierarchyTag"];
                tagUpdate.ID = input.ID;
                tagUpdates.Add(tagUpdate);
            }

            adapter.UpdateEntities(tagUpdates);
        }

        /// <summary>
        /// Returns the target location with available already reduced by the number of items
        /// checked in.
        /// </summary>
        public DynamicEntity CheckIn(string locationID, IEnumerable<DynamicEntity> items)
        {
            ValidateAndSetCurrentLocationID(items);
            return CheckInOut(locationID, items, true);
        }

        /// <summary>
        /// Items that have no current location are skipped. The rest are grouped by their current
        /// location, case-insensitively, and each group is checked out of that location. The result
        /// holds one location entity per group.
        /// </summary>
        public List<DynamicEntity> CheckOut(IEnumerable<DynamicEntity> items)
        {
            ValidateAndSetCurrentLocationID(items);

            // Group by existing location Id
            var targetLocations = items.Where(i => !String.IsNullOrEmpty(i.Value<string>("locationID")));
            var existingLocationIds = targetLocations.Select(i => i.Value<string>("locationID")).Distinct().ToList();
            var dynamicEntities = new List<DynamicEntity>();
            foreach (var existingLocationID in existingLocationIds)
            {
                dynamicEntities.Add(CheckInOut(existingLocationID, targetLocations.Where(i => i.Value<string>("locationID").Equals(existingLocationID, StringComparison.OrdinalIgnoreCase)), false));
            }

            return dynamicEntities;
        }

        /// <summary>
        /// Capacity is only enforced on check-in, and only when capacity is positive. For example,
        /// with 3 available, checking in 4 items throws.
        /// </summary>
        private DynamicEntity CheckInOut(string locationID, IEnumerable<DynamicEntity> items, bool checkin)
        {
            var location = Get(locationID);

            // Check if location has capacity
            var capacity = location["capacity"];
            var available = location["available"];
            var totalCount = items.Count();
            if (checkin && capacity != null && (int)capacity > 0 && available != null && (int)available - totalCount < 0)
            {
                throw new UserMessageException(ErrorCode.GenericValidation, "Not enough capacity in location.");
            }

            // Update items
            var response = CheckInOutEntities(locationID, items, checkin);

            // The returned location's available is adjusted in memory. With 3 available, checking
            // in 2 gives 1. Checking out 2 subtracts -2 and gives 5.
            if (capacity != null && (int)capacity > 0 && available != null)
                location["available"] = (int)available - (checkin ? totalCount : -totalCount);
            return location;
        }

        /// <summary>
        /// Every item with a current location gets a CheckOut transaction for that location.
        /// Check-in adds one CheckIn transaction for the target. The transactions and the updated
        /// items are then saved in a single call.
        /// </summary>
        private List<DynamicEntity> CheckInOutEntities(string locationID, IEnumerable<DynamicEntity> items, bool checkin)
        {
            var saveRows = new List<DynamicEntity>();

            var targetLocations = items.Where(i => !String.IsNullOrEmpty(i.Value<string>("locationID"))).ToList();
            var existingLocationIds = targetLocations.Select(i => i.Value<string>("locationID")).Distinct().ToList();
            // Create storage transactions for previous locations
            foreach (var existingLocationID in existingLocationIds)
            {
                // Items are grouped by their old location, so one CheckOut transaction lists all
                // the items leaving that location.
                saveRows.Add(new DynamicEntity
                {
                    {"eClass", "StorageTransaction"},
                    {"locationID", existingLocationID},
                    {"type", CHECK_OUT},
                    {"Dti", Now.Dti},
                    {"StorageTcnItems", targetLocations.Where(i => i.Value<string>("locationID").Equals(existingLocationID, StringComparison.OrdinalIgnoreCase)).Select(i => new DynamicEntity
                    {
                        {"SubjectClass", i.Value<string>("eClass")},
                        {"SubjectID", i.ID},
                    }).ToList()},
                });
            }

            // Create storage transaction for new location
            if (checkin)
            {
                saveRows.Add(new DynamicEntity
                {
                    {"eClass", "StorageTransaction"},
                    {"locationID", locationID},
                    {"type", CHECK_IN},
                    {"Dti", Now.Dti},
                    {"StorageTcnItems", items.Select(i => new DynamicEntity
                    {
                        {"SubjectClass", i.Value<string>("eClass")},
                        {"SubjectID", i.ID},
                    }).ToList()},
                });
            }

            // Update entities
            foreach (var item in items)
            {
                // Check-out clears the location. Check-in points the item at the target, which
                // relies on the locationID loaded during validation having already been used
                // above.
                item["locationID"] = checkin ? locationID : null;
                saveRows.Add(item);
            }

            return _saveEntities.Save(JObject.FromObject(new { Entities = saveRows }), null);
        }

        /// <summary>
        /// Each item must have exactly two fields, eClass and id. Its eClass must name a model
        /// table, which is attached to the item. Every item must exist in the database. Afterwards
        /// each item carries its current locationID, which check-in and check-out use to decide
        /// where it is leaving from.
        /// </summary>
        private void ValidateAndSetCurrentLocationID(IEnumerable<DynamicEntity> items)
        {
            // Validate each item
            foreach (var item in items)
            {
                if (item.Count != 2 || !item.HasField("eClass") || !item.HasField("id"))
                    throw new UserMessageException(ErrorCode.GenericValidation, "eClass or id missing on: " + item);

                var table = this._model.FindTable(item.Value<string>("eClass"));
                table.FindColumn("LocationID");

                item.Table = table;
            }

            using (var adapter = this._dam.CreateAdapter())
            {
                // Validate existance
                foreach (var itemGroup in items.GroupBy(i => i.Table))
                {
                    var qd = new QueryDefinition
                    {
                        View = itemGroup.Key,
                        FilterExpression = new QueryDefinition.Filter(
                            new QueryDefinition.Field("ID"),
                            "in",
                            itemGroup.Select(e => e.ID).ToList()
                        )
                    };

                    var queryResult = adapter.ExecuteQueryDefinition(qd);
                    var existingEntityList = queryResult.Rows;
                    foreach (var item in itemGroup)
                    {
                        var existingEntity = existingEntityList.FirstOrDefault(e => e.ID == item.ID);
                        // An ID not found in its table's rows aborts the whole call before
                        // anything is saved.
                        if (existingEntity == null)
                            throw new UserMessageException(ErrorCode.Generic, "Entity does not exist: " + item);

                        item["locationID"] = existingEntity.Value<string>("locationID");
                    }
                }
            }
        }
    }
}
