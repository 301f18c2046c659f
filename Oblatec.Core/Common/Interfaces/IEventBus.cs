/*
 * Declares sending an arbitrary event object asynchronously.
 */
using System.Threading.Tasks;

namespace Oblatec.Core.Common.Interfaces
{
    public interface IEventBus
    {
        Task SendAsync(object @event);
    }
}
