/*
 * Handles the bus message by reading the saved-entities file and building subscription
 * notifications. New entities are handled on their own, and each updated entity is compared with
 * its earlier version. The notifications are then sent one by one and the file is deleted.
 */
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Modules.Notifications;
using Newtonsoft.Json;
using Rebus.Bus;
using Rebus.Handlers;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Linq;
using Oblatec.Core;
using System.Collections.Generic;

namespace Oblatec.Modules.Events
{
    public class EntitiesSavedEventHandler : IHandleMessages<EntitiesSavedEvent>
    {
        private readonly SubscriptionManager _subscriptionManager;
        private readonly IBus _bus;

        public EntitiesSavedEventHandler(SubscriptionManager subscriptionManager, IBus bus)
        {
            _subscriptionManager = subscriptionManager;
            _bus = bus;
        }

        public async Task Handle(EntitiesSavedEvent ev)
        {
            // A missing file means there is nothing to send, such as after a completed run has
            // deleted it.
            if (!System.IO.File.Exists(ev.EntitiesPath)) {
                return;
            }

            List<Notification> notifications = new List<Notification>();
            SavedEntities entities = JsonConvert.DeserializeObject<SavedEntities>(System.IO.File.ReadAllText(ev.EntitiesPath));

            foreach (DynamicEntity entity in entities.New)
            {
                entity.State = DynamicEntity.EntityState.New;
                notifications.AddRange(_subscriptionManager.GenerateNotifications(entity));
            }

            foreach (DynamicEntity entity in entities.Updated)
            {
                // The earlier version is the first Old entry with the same ID, or null when none
                // matches, and it is passed as the second argument.
                DynamicEntity old = entities.Old.FirstOrDefault(e => e.ID == entity.ID);
                entity.State = DynamicEntity.EntityState.Updated;

                notifications.AddRange(_subscriptionManager.GenerateNotifications(entity, old));
            }

            // All notifications are built before the first is sent; a send that throws stops the
            // loop and leaves the file in place.
            foreach (Notification notification in notifications)
            {
                await _subscriptionManager.SendNotificationAsync(notification);
            }

            // Deleted only once all is sent, so a retry of a failed message still finds it.
            System.IO.File.Delete(ev.EntitiesPath);
        }
    }
}
