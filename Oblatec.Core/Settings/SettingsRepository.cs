using System;
using System.Collections.Concurrent;
using System.Linq;
using Oblatec.Core.DataAccess.Managers;

namespace Oblatec.Core.Settings
{
    /// <summary>
    /// Hands the program's settings to the services that read them, and holds the resources of
    /// the installed apps (the content of each Core_AppResource, by the app's ID and the route);
    /// one instance serves the program.
    /// </summary>
    public class SettingsRepository
    {
        private readonly OblatecSettings _settings;
        private readonly IDataAccessManager _dam;
        private readonly ConcurrentDictionary<string, byte[]> _resources = new ConcurrentDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public SettingsRepository(OblatecSettings settings, IDataAccessManager dam)
        {
            _settings = settings;
            _dam = dam;
        }

        public OblatecSettings GetOblatecSettings() => _settings;

        public OblatecSettings.InstanceSettings GetInstanceSettings() => _settings.Instance;

        /// <summary>
        /// The data-access mode: DP, R or W.
        /// </summary>
        public string GetDataAccess() => string.IsNullOrEmpty(_settings.Security.DataAccess) ? "DP" : _settings.Security.DataAccess;

        public void LoadResources()
        {
            using var db = _dam.CreateEFContext();
            var resources = from r in db.AppResources
                            join c in db.FileContents on r.FileContentID equals c.ID
                            select new { r.AppID, r.Route, c.Content };
            _resources.Clear();
            foreach (var resource in resources.ToList())
                _resources[resource.AppID + ":" + resource.Route] = resource.Content;
        }

        /// <summary>
        /// The content of an app's resource, or null.
        /// </summary>
        public byte[] GetResource(string appID, string route)
        {
            return _resources.TryGetValue(appID + ":" + route, out var content) ? content : null;
        }
    }
}
