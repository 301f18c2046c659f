/*
 * Implementers stamp creation and modification audit data, each method taking the acting
 * CurrentUser.
 */
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Common.Models;

namespace Oblatec.Core.DataAccess.Entities
{
    public interface IDataRow
    {
        void CreatedAudit(CurrentUser currentUser);
        void ModifiedAudit(CurrentUser currentUser);
    }
}
