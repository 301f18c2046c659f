/*
 * Ties each authenticated SignalR connection to a group named by the current user's ID, so that a
 * message sent to that group reaches every connection opened by that user. A connection joins the
 * group when it connects and leaves it when it disconnects.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Oblatec.Core.Common.Interfaces;
using System.Threading.Tasks;

namespace Oblatec.Modules.Notifications
{
    [Authorize]
    public class NotificationHub: Hub
    {
        private readonly ICurrentUserAccessor _currentUserAccessor;

        public NotificationHub(ICurrentUserAccessor currentUserAccessor)
        {
            _currentUserAccessor = currentUserAccessor;
        }

        public override Task OnConnectedAsync()
        {
            // Add user to their own user group.
            // NOTE: This method is invoked within the hub context.
            Groups.AddToGroupAsync(Context.ConnectionId, _currentUserAccessor.CurrentUser.ID);

            return base.OnConnectedAsync();
        }

        public override Task OnDisconnectedAsync(System.Exception exception)
        {
            // Leaves the same user-ID group that OnConnectedAsync joined, before the base
            // disconnect handling runs.
            Groups.RemoveFromGroupAsync(Context.ConnectionId, _currentUserAccessor.CurrentUser.ID);

            return base.OnDisconnectedAsync(exception);
        }
    }
}
