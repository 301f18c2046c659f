/*
 * Applies attribute updates to the given root samples and to every sample below them, reading one
 * level of parent links at a time within a single EF context and saving once at the end. Execute
 * maps each root ID to itself. UpdateSamples then merges the matching update into each sample and
 * maps each child to a root. It recurses on the children and stops at a level with no samples. The
 * rootSampleIDs map is the shared state that tells each visited sample which update it takes.
 */
using Newtonsoft.Json;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatec.Modules.PnS
{
    public class ServiceUpdateSampleHierarchy
    {
        public class RootSample
        {
            public string ID { get; set; }
            public Dictionary<string, object> Attributes { get; set; }
            public Dictionary<string, object> EntityValues { get; set; }
        }

        private readonly IDataAccessManager _dam;
        private CurrentUser _currentUser;

        private List<RootSample> rootSamples;
        Dictionary<string, string> rootSampleIDs = new Dictionary<string, string>();

        public ServiceUpdateSampleHierarchy(IDataAccessManager dam, ICurrentUserAccessor currentUserAccessor)
        {
            _dam = dam;
            _currentUser = currentUserAccessor.CurrentUser;
        }

        public object Execute(List<RootSample> rootSamples)
        {
            this.rootSamples = rootSamples;

            using(var db = _dam.CreateEFContext())
            {
                var sampleIDs = rootSamples.Select(rs => rs.ID).ToList();

                foreach (var x in rootSamples) rootSampleIDs[x.ID] = x.ID;
                UpdateSamples(db, db.Samples.Where(s => sampleIDs.Contains(s.ID)).ToList());


                db.SaveChanges();
            }

            return "OK";
        }

        private void UpdateSamples(OblatecDBContext db, List<Sample> samples)
        {
            if (samples.Count == 0) return;

            foreach(var smp in samples)
            {
                // Single throws if no given root has the mapped ID or if two given roots share it;
                // every sample reached here has a map entry, set either by Execute or by the level
                // above.
                var update = rootSamples.Single(r => r.ID == rootSampleIDs[smp.ID]);

                if(update.Attributes != null)
                {
                    // Keys in the update overwrite the same stored keys and other stored keys
                    // stay; for example, stored {a:1,b:2} with update {b:3} is saved as {a:1,b:3}.
                    var oldAttributes = smp.Attributes == null ? new Dictionary<string, object>() : JsonConvert.DeserializeObject<Dictionary<string, object>>(smp.Attributes);
                    foreach(var x in update.Attributes.Keys) oldAttributes[x] = update.Attributes[x];
                    smp.Attributes = JsonConvert.SerializeObject(oldAttributes);
                }

                if(update.EntityValues != null)
                {
                    throw new NotImplementedException();
                }

            }
            var sampleIDs = samples.Select(s => s.ID).ToList();
            var children = db.Samples.Where(s => sampleIDs.Contains(s.ParentID)).ToList();
            // Each child inherits its parent's root, so descendants apply the same update as their
            // root; a child that is a given root itself keeps its own.
            foreach (var x in children) rootSampleIDs[x.ID] = rootSamples.Any(r => r.ID == x.ID) ? x.ID : rootSampleIDs[x.ParentID];
            UpdateSamples(db, children);
        }
    }
}
