/*
 * Ties the shared data-access manager base to SQLite: the constructor passes all four dependencies
 * straight to the base, and CreateAdapter yields SQLite adapters.
 */
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.Settings;

namespace Oblatec.Core.DataAccess.Managers
{
    public class SqliteDataAccessManager : DataAccessManagerBase
    {
        public SqliteDataAccessManager(IEventBus bus, Datamodel model, OblatecSettings settings, ICurrentUserAccessor currentUserAccessor)
			: base(bus, model, settings, currentUserAccessor)
        {
        }

        public override IDatabaseAdapter CreateAdapter()
        {
            // Each call returns a fresh adapter, built from the same settings, model and user
            // accessor the base stores.
            return new SqliteAdapter(_settings, _model, _currentUserAccessor);
        }
    }
}
