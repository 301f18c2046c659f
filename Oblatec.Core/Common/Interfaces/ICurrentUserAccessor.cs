/*
 * Declares a gettable and settable CurrentUser slot; SqlServerAdapter passes it on to its SQL
 * builder.
 */
using Oblatec.Core.Common.Models;

namespace Oblatec.Core.Common.Interfaces
{
    public interface ICurrentUserAccessor
    {
        CurrentUser CurrentUser { get; set; }

    }
}
