using Oblatec.Core.Common.Interfaces;
using Rebus.Bus;
using Task = System.Threading.Tasks.Task;

namespace Oblatec.Infrastructure.Events
{
    /// <summary>
    /// Events go through Rebus to the program's own queue, where the registered handlers take them.
    /// </summary>
    public class RebusEventBus : IEventBus
    {
        private readonly IBus _bus;

        public RebusEventBus(IBus bus)
        {
            _bus = bus;
        }

        public Task SendAsync(object @event)
        {
            return _bus.SendLocal(@event);
        }
    }
}
