using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.Settings;
using Oblatec.Modules.Apps.Models;
using Oblatec.Modules.Repositories;

namespace Oblatec.Modules.Apps
{
    /// <summary>
    /// The installed apps (Core_App rows, each with its manifest). At start-up SDK apps are enabled
    /// only on-premises or in the SDK, demo apps never in production, and the preview features of
    /// the enabled apps are registered. An enabled app contributes the dashboards its manifest
    /// names: the routes of its resources (loaded by SettingsRepository), whose content is the
    /// dashboard's JSON.
    /// </summary>
    public class AppManager
    {
        private readonly IDataAccessManager _dam;
        private readonly PreviewFeatureRepository _previewFeatures;
        private readonly SettingsRepository _settingsRepository;

        public AppManager(IDataAccessManager dam, PreviewFeatureRepository previewFeatures, SettingsRepository settingsRepository)
        {
            _dam = dam;
            _previewFeatures = previewFeatures;
            _settingsRepository = settingsRepository;
        }

        public void BootstrapApps(bool allowSdkApps, bool isProduction)
        {
            using var db = _dam.CreateEFContext();
            foreach (var app in db.Apps.ToList())
            {
                if ((app.Type == AppType.SDK && !allowSdkApps) || (app.Type == AppType.Demo && isProduction))
                    app.IsEnabled = false;
            }
            db.SaveChanges();

            foreach (var app in db.Apps.Where(a => a.IsEnabled).ToList())
            {
                foreach (var feature in Manifest(app).Oblatec.Contributions.PreviewFeatures)
                    _previewFeatures.AddFeature(new PreviewFeatureModel(feature.Id, feature.Name, feature.Description, feature.Default ?? false));
            }
        }

        public List<Dashboard> GetDashboards()
        {
            using var db = _dam.CreateEFContext();
            var dashboards = new List<Dashboard>();
            foreach (var app in db.Apps.Where(a => a.IsEnabled).ToList())
            {
                foreach (var route in Manifest(app).Oblatec.Contributions.Dashboards ?? new string[0])
                {
                    var content = _settingsRepository.GetResource(app.ID, route);
                    if (content == null)
                        continue;
                    var dashboard = JsonConvert.DeserializeObject<Dashboard>(System.Text.Encoding.UTF8.GetString(content));
                    dashboard.Status = "Active";
                    dashboard.DashboardShares.UserRoles.Add("USER");
                    dashboards.Add(dashboard);
                }
            }
            return dashboards;
        }

        private static GenAppJson Manifest(App app)
        {
            return string.IsNullOrEmpty(app.Manifest) ? new GenAppJson() : JsonConvert.DeserializeObject<GenAppJson>(app.Manifest);
        }
    }
}
