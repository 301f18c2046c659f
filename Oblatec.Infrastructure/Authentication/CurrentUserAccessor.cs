using System.Threading;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.Common.Models;

namespace Oblatec.Infrastructure.Authentication
{
    /// <summary>
    /// The current user of the running request or async flow; a CurrentUser with no user when
    /// nobody is signed in, never null.
    /// </summary>
    public class CurrentUserAccessor : ICurrentUserAccessor
    {
        private static readonly AsyncLocal<CurrentUser> _current = new AsyncLocal<CurrentUser>();

        public CurrentUser CurrentUser
        {
            get => _current.Value ?? new CurrentUser();
            set => _current.Value = value;
        }
    }
}
