using Oblatec.Core.DataAccess.Adapters;

namespace Oblatec.Core.DataAccess.Managers
{
    /// <summary>
    /// Manager interface for creating database connections
    /// </summary>
    public interface IDataAccessManager
    {
        /// <summary>
        /// Creates the adapter.
        /// </summary>
        /// <returns></returns>
        IDatabaseAdapter CreateAdapter();

        /// <summary>
        /// Creates the Entity Framework context.
        /// </summary>
        /// <returns></returns>
        OblatecDBContext CreateEFContext();
    }
}
