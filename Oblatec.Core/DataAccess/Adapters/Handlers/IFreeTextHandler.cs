/*
 * Pairs a test, CanHandle, with Handle, each taking one FreeTextResultModel.
 */
using Oblatec.Core.DataAccess.Model;

namespace Oblatec.Core.DataAccess.Adapters.Handlers
{
    public interface IFreeTextHandler
    {
        bool CanHandle(FreeTextResultModel resultToHandle);
        void Handle(FreeTextResultModel resultsToHandle);
    }
}
