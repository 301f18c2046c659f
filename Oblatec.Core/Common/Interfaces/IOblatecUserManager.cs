/*
 * Manages users: lookup by one string named for id, email or alias, create, update, admin
 * bootstrap by email, and refresh.
 */
using System.Collections.Generic;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Task = System.Threading.Tasks.Task;

namespace Oblatec.Core.Common.Interfaces
{
    public interface IOblatecUserManager
    {
        User Find(string idOrEmailOrAlias);
        User Create(User user);
        User Update(User user);
        User BootstrapAdmin(string email);
        void Refresh(string userId);
        /// <summary>
        /// Refresh overload taking a sequence of user ids instead of one.
        /// </summary>
        void Refresh(IEnumerable<string> userId);
    }
}
