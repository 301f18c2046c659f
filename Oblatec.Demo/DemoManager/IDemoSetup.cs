/*
 * Declares one operation that sets up a database from a data access manager, data model,
 * current-user accessor and settings.
 */
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.Settings;

namespace Oblatec.Demo.DemoManager
{
    interface IDemoSetup
    {
        void InitializeDatabase(IDataAccessManager dam, Datamodel model, ICurrentUserAccessor currentUserAccessor, SettingsRepository settings);
    }
}
