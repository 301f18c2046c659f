/*
 * Abstract base for data-access managers, holding the event bus, settings, current-user accessor
 * and datamodel they share. Subclasses supply their own database adapter through CreateAdapter.
 * CreateEFContext builds an OblatecDBContext from the bus, settings and user accessor.
 */
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.Settings;

namespace Oblatec.Core.DataAccess.Managers
{
    public abstract class DataAccessManagerBase : IDataAccessManager
    {
        /// <summary>
        /// The bus is private, so subclasses reach it only through the contexts that
        /// CreateEFContext builds.
        /// </summary>
        private readonly IEventBus _bus;

        protected readonly OblatecSettings _settings;
        protected readonly ICurrentUserAccessor _currentUserAccessor;

        protected readonly Datamodel _model;

        protected DataAccessManagerBase(IEventBus bus, Datamodel model,
            OblatecSettings settings, ICurrentUserAccessor currentUserAccessor)
        {
            _bus = bus;
            _settings = settings;
            _currentUserAccessor = currentUserAccessor;
            _model = model;
        }

        public abstract IDatabaseAdapter CreateAdapter();
        public OblatecDBContext CreateEFContext()
        {
            // Each call returns a new context, so callers do not share one between calls; the
            // datamodel is not passed to it.
            return new OblatecDBContext(_bus, _settings, _currentUserAccessor);
        }
        
    }
}
