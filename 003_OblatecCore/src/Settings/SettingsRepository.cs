namespace Oblatec.Core.Settings
{
    /// <summary>
    /// Hands the program's settings to the services that read them.
    /// </summary>
    public class SettingsRepository
    {
        private readonly OblatecSettings _settings;

        public SettingsRepository(OblatecSettings settings)
        {
            _settings = settings;
        }

        public OblatecSettings GetOblatecSettings() => _settings;

        public OblatecSettings.InstanceSettings GetInstanceSettings() => _settings.Instance;

        /// <summary>
        /// The data-access mode: DP, R or W.
        /// </summary>
        public string GetDataAccess() => string.IsNullOrEmpty(_settings.Security.DataAccess) ? "DP" : _settings.Security.DataAccess;
    }
}
