/*
 * Ties the shared data-access manager base to SQL Server: the constructor passes every dependency
 * to the base unchanged, and CreateAdapter supplies SQL Server adapters.
 */
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.Settings;

namespace Oblatec.Core.DataAccess.Managers
{
    public class SqlServerDataAccessManager : DataAccessManagerBase
    {
        public SqlServerDataAccessManager(IEventBus bus, Datamodel model, OblatecSettings settings, ICurrentUserAccessor currentUserAccessor)
			: base(bus, model, settings, currentUserAccessor)
        {
        }

        public override IDatabaseAdapter CreateAdapter()
        {
            // Each call builds a new adapter from the settings, model and user accessor held by
            // the base.
            return new SqlServerAdapter(_settings, _model, _currentUserAccessor);
        }
    }
}
