/*
 * Merges three sources of preview-feature toggles: an in-memory registry of known features,
 * instance-wide values stored as Option rows, and per-user overrides stored as UserPreference
 * rows, the last two under the PreviewFeatureToggle type with the flag kept as text. Instance
 * reads keep only registered features, take names and descriptions from the registry, and fill any
 * registered feature that has no row from its registered Enabled value. User reads lay the user's
 * own rows over that instance list. Enabled IDs are cached per user ID, and each write or registry
 * change drops the cache entries it can affect.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;

namespace Oblatec.Modules.Repositories
{
    public class PreviewFeatureModel
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; }

        public PreviewFeatureModel(string id, string name, string description, bool enabled)
        {
            ID = id;
            Name = name;
            Description = description;
            Enabled = enabled;
        }
        public PreviewFeatureModel() { }
    }

    public class PreviewFeatureRepository
    {
        const string TYPE_PREVIEW_FEATURE = "PreviewFeatureToggle";

        private readonly IDataAccessManager _dam;
        private readonly ICurrentUserAccessor _currentUserAccessor;

        /// <summary>
        /// Registered features: only IDs listed here appear in the lists this class returns, and
        /// their Enabled value is the default when no stored row exists.
        /// </summary>
        private readonly List<PreviewFeatureModel> allFeatures = new List<PreviewFeatureModel>();
        /// <summary>
        /// Cache from user ID to that user's enabled feature IDs, filled on demand by
        /// GetEnabledFeatureIDsForUser.
        /// </summary>
        private Dictionary<string, List<string>> userEnabledFeatureIDs = new Dictionary<string, List<string>>();

        public PreviewFeatureRepository(IDataAccessManager dam, ICurrentUserAccessor currentUserAccessor)
        {
            _dam = dam;
            _currentUserAccessor = currentUserAccessor;
        }

        /// <summary>
        /// Deletes the stored instance and user rows for this ID whose text equals the new
        /// feature's default (with Enabled true, the rows holding "True"), so these fall back to
        /// the registered default; rows holding the other value stay. No check is made for an ID
        /// that is already registered, and lookups by ID use the first match.
        /// </summary>
        public void AddFeature(PreviewFeatureModel feature)
        {
            // after removing all existing features with the same ID + value, we can add the new feature
            using (var context = _dam.CreateEFContext())
            {
                // remove existing instance defaults for this feature
                context.Options.RemoveRange(context.Options.Where(o => o.Type == TYPE_PREVIEW_FEATURE && o.Name == feature.ID && o.ValueText == feature.Enabled.ToString()));
                // remove existing user instances for this feature
                context.UserPreferences.RemoveRange(context.UserPreferences.Where(o => o.Type == TYPE_PREVIEW_FEATURE && o.Name == feature.ID && o.Content == feature.Enabled.ToString()));
                context.SaveChanges();
            }

            allFeatures.Add(feature);
            // Any user's list can change with the registry, so the whole cache is replaced.
            userEnabledFeatureIDs = new Dictionary<string, List<string>>();
        }
        public void RemoveFeature(string id)
        {
            // For an unknown ID, Find returns null and removing null leaves the list as it was;
            // stored rows of a removed feature stay in the database but SyncCollection drops them.
            allFeatures.Remove(allFeatures.Find(x => x.ID == id));
            userEnabledFeatureIDs = new Dictionary<string, List<string>>();
        }

        public List<PreviewFeatureModel> GetFeaturesForUser()
        {
            List<PreviewFeatureModel> userPreferences;
            using (var dbContext = _dam.CreateEFContext())
            {
                // Stored text comes from bool.ToString, "True" or "False", which bool.Parse reads
                // back; any other text in a row of this type would make Parse throw.
                userPreferences = dbContext.UserPreferences
                    .Where(x => x.Type == TYPE_PREVIEW_FEATURE && x.UserID == _currentUserAccessor.CurrentUser.ID)
                    .Select(x => new PreviewFeatureModel { ID = x.Name, Enabled = bool.Parse(x.Content) })
                    .ToList();
            }

            var instances = GetFeaturesForInstance();

            userPreferences = SyncUserAndInstance(instances, userPreferences);

            // The second sync drops user rows whose IDs are not registered and sets names and
            // descriptions on the user rows, which carry only ID and Enabled.
            return SyncCollection(userPreferences);

        }
        public List<PreviewFeatureModel> GetFeaturesForInstance()
        {
            List<PreviewFeatureModel> result;
            using (var dbContext = _dam.CreateEFContext())
            {
                result = dbContext.Options
                    .Where(x => x.Type == TYPE_PREVIEW_FEATURE)
                    .Select(x => new PreviewFeatureModel { ID = x.Name, Enabled = bool.Parse(x.ValueText) })
                    .ToList();
            }

            return SyncCollection(result);
        }

       

        /// <summary>
        /// Updates or adds the instance-wide value; since it is the fallback for every user without
        /// their own row, the whole cache is cleared afterwards rather than one entry.
        /// </summary>
        public void UpdateFeatureForInstance(PreviewFeatureModel feature)
        {
            using (var dbContext = _dam.CreateEFContext())
            {
                // Only the first matching row is changed; when none exists, a new row is added
                // with a generated ID.
                var preference = dbContext.Options.FirstOrDefault(o => o.Name == feature.ID && o.Type == TYPE_PREVIEW_FEATURE);
                if (preference != null)
                {
                    preference.ValueText = feature.Enabled.ToString();
                }
                else
                {
                    dbContext.Options.Add(new Option
                    {
                        ID = dbContext.CreateID<Option>(),
                        Name = feature.ID,
                        Type = TYPE_PREVIEW_FEATURE,
                        ValueText = feature.Enabled.ToString()
                    });
                }
                dbContext.SaveChanges();
            }
            // invalidate cache
            userEnabledFeatureIDs = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// Updates or adds the current user's override the same way, also matched by user ID, and
        /// then drops only that user's cache entry, because no other user's list depends on it.
        /// </summary>
        public void UpdateFeatureForUser(PreviewFeatureModel feature)
        {
            var currentUserID = _currentUserAccessor.CurrentUser.ID;
            using (var dbContext = _dam.CreateEFContext())
            {
                var preference = dbContext.UserPreferences.FirstOrDefault(up => up.Name == feature.ID && up.Type == TYPE_PREVIEW_FEATURE && up.UserID == currentUserID);
                if (preference != null)
                {
                    preference.Content = feature.Enabled.ToString();
                }
                else
                {
                    dbContext.UserPreferences.Add(new UserPreference
                    {
                        ID = dbContext.CreateID<UserPreference>(),
                        Name = feature.ID,
                        Type = TYPE_PREVIEW_FEATURE,
                        UserID = currentUserID,
                        Content = feature.Enabled.ToString()
                    });
                }
                dbContext.SaveChanges();
            }
            // invalidate cache
            if (userEnabledFeatureIDs.ContainsKey(currentUserID)) { userEnabledFeatureIDs.Remove(currentUserID); }
        }
        public List<string> GetEnabledFeatureIDsForUser()
        {
            // On a cache hit, the stored list itself is returned; on a miss, for example a user
            // list [A:true, B:false, C:true], the cached entry becomes [A, C].
            if (!userEnabledFeatureIDs.TryGetValue(_currentUserAccessor.CurrentUser.ID, out List<string> result))
            {
                result = GetFeaturesForUser()
                    .Where(x => x.Enabled)
                    .Select(x => x.ID)
                    .ToList();
                userEnabledFeatureIDs[_currentUserAccessor.CurrentUser.ID] = result;
            }
            return result;
        }

        // Takes in a single option and syncs it based on whether or not it exists in the allFeatures list
        // If it exists, set the name and description based on the registered feature
        // If it doesn't, remove it from the returned list
        private PreviewFeatureModel SyncCollection(PreviewFeatureModel previewFeature)
        {

            var registeredFeature = allFeatures.Find(x => x.ID == previewFeature.ID);
            
            if (registeredFeature != null)
            {
                // Name and Description always come from the registry, because stored rows carry
                // only ID and Enabled; the passed model is changed in place and returned.
                previewFeature.Name = registeredFeature.Name;
                previewFeature.Description = registeredFeature.Description;
                return previewFeature;
            }

            return null;
            
        }
        // Takes in a list of existing options and syncs them with the allFeatures list
        private List<PreviewFeatureModel> SyncCollection(List<PreviewFeatureModel> previewFeatures)
        {
            var synced = new List<PreviewFeatureModel>();

            // Registered entries keep their input order; registered features with no entry are
            // then appended in registry order by SpliceCollections.
            foreach (var feature in previewFeatures)
            {
                var syncedFeature = SyncCollection(feature);
                if (syncedFeature != null)
                {
                    synced.Add(syncedFeature);
                }
                
            }

            // splice in allFeatures that are missing in previewFeatures
            synced = SpliceCollections(synced);
            return synced;
        }

        // Takes in a list of existing options and adds allFeatures that are missing
        private List<PreviewFeatureModel> SpliceCollections(List<PreviewFeatureModel> previewFeatures)
        {
            foreach (var feature in allFeatures)
            {
                // Matching is by ID alone, so an entry from a stored row keeps its stored Enabled
                // even when it differs from the registered default.
                var match = previewFeatures.Find(x => x.ID == feature.ID);
                if (match == null)
                {
                    // A copy of the registered instance is added, so edits to the returned model
                    // leave the registration as it is.
                    previewFeatures.Add(new PreviewFeatureModel(feature.ID, feature.Name, feature.Description, feature.Enabled));
                }
            }
            return previewFeatures;
        }

        // Compairison step to get all instances + userpreferences
        private List<PreviewFeatureModel> SyncUserAndInstance(List<PreviewFeatureModel> instances, List<PreviewFeatureModel> userPreference)
        {
            List<PreviewFeatureModel> synced = new List<PreviewFeatureModel>();

            // For each instance check if the user preference exists. If not, add the instance
            foreach(var instance in instances)
            {
                // With instances [A:true, B:false] and user rows [B:true, C:false], the result is
                // [A:true, B:true, C:false], instance entries first and user rows after; C is
                // dropped later if it is not registered.
                var existingUserPreference = userPreference.Find(x => x.ID == instance.ID);
                if(existingUserPreference == null)
                {
                    // Only add instance if user preference doesn't exist as userPreference is the primary
                    synced.Add(instance);
                }
            }
            // Append all remaining user preferences
            synced.AddRange(userPreference);
            return synced;
        }
    }
}
