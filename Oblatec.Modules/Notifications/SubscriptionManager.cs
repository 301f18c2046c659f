/*
 * Delivers saved entities to subscribers in two steps. GenerateNotifications runs every active
 * subscription through the handler registered for its type and returns unsaved notifications.
 * SendNotificationAsync then stores one notification, pushes it to the recipient over SignalR, and
 * publishes a NotificationEvent when e-mail or SMS is wanted. The Type stamped during generation
 * is the key that sending uses to find the handler again, so notifications should come from
 * GenerateNotifications.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.SignalR;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Modules.Events;
using Task = System.Threading.Tasks.Task;

namespace Oblatec.Modules.Notifications
{
    /// <summary>
    /// Turns saved entities into notifications for the active subscriptions whose type handler
    /// asks for one, stores each, pushes it to the recipient's group on the hub, and hands e-mail
    /// and SMS on as a NotificationEvent as the subscription's flags say.
    /// </summary>
    public class SubscriptionManager
    {
        /// <summary>
        /// The client-side method name that receives pushed notifications on the hub.
        /// </summary>
        public const string HUB_METHOD = "notification";

        private readonly IDataAccessManager _dam;
        private readonly Dictionary<string, ISubscriptionTypeHandler> _handlers;
        private readonly IHubContext<NotificationHub> _hub;
        private readonly IEventBus _bus;

        public SubscriptionManager(IDataAccessManager dam, IEnumerable<ISubscriptionTypeHandler> handlers, IHubContext<NotificationHub> hub, IEventBus bus)
        {
            _dam = dam;
            // Handlers are keyed by ID, which is the subscription type string. Two handlers with
            // the same ID make ToDictionary throw, so construction fails.
            _handlers = handlers.ToDictionary(h => h.ID);
            _hub = hub;
            _bus = bus;
        }

        public List<Notification> GenerateNotifications(DynamicEntity upserted, DynamicEntity old = null)
        {
            using var db = _dam.CreateEFContext();
            var notifications = new List<Notification>();
            // The status must equal "Active" exactly. All matching subscriptions are loaded before
            // any handler runs.
            foreach (var subscription in db.Subscriptions.Where(s => s.Status == "Active").ToList())
            {
                // A subscription whose type has no registered handler is skipped silently.
                if (!_handlers.TryGetValue(subscription.Type, out var handler) || !handler.ShouldCreateNotification(subscription, upserted, old))
                    continue;

                var notification = handler.CreateNotification(upserted, old);
                // The handler supplies only the content. The manager stamps the type, the
                // recipient and the channel flags, so a subscription with Email true and Sms false
                // gives SendEmail true and SendSms false.
                notification.Type = handler.ID;
                notification.UserID = subscription.UserID;
                notification.SendEmail = subscription.Email;
                notification.SendSms = subscription.Sms;
                notifications.Add(notification);
            }
            // Nothing is stored here. The ID and default status are set when the notification is
            // sent.
            return notifications;
        }

        public async Task SendNotificationAsync(Notification notification)
        {
            using (var db = _dam.CreateEFContext())
            {
                // A fresh ID is always assigned. A status already set is kept, and only a null
                // status becomes "Unread".
                notification.ID = db.CreateID<Notification>();
                notification.Status ??= "Unread";
                db.Notifications.Add(notification);
                db.SaveChanges();
            }

            // Saving comes first so the pushed object carries its ID. It goes to the SignalR group
            // named by the user ID, so only connections in that group receive it.
            await _hub.Clients.Group(notification.UserID).SendAsync(HUB_METHOD, notification);

            if (notification.SendEmail || notification.SendSms)
            {
                // The indexer throws KeyNotFoundException when Type is not a registered handler
                // ID.
                var handler = _handlers[notification.Type];
                // One event carries both flags and both messages. The InApp template serves as the
                // subject for both channels.
                await _bus.SendAsync(new NotificationEvent
                {
                    RecipientID = notification.UserID,
                    SendEmail = notification.SendEmail,
                    EmailSubject = handler.GetTemplate(TemplateType.InApp),
                    EmailMessage = Fill(handler.GetTemplate(TemplateType.Email), notification),
                    SendSms = notification.SendSms,
                    SmsSubject = handler.GetTemplate(TemplateType.InApp),
                    SmsMessage = Fill(handler.GetTemplate(TemplateType.Sms), notification)
                });
            }
        }

        private static string Fill(string template, Notification notification)
        {
            // Only {content} and {url} are replaced. A null value removes the placeholder; for
            // example, "<p>{content}</p>" with content "Hi" gives "<p>Hi</p>".
            return template.Replace("{content}", notification.Content).Replace("{url}", notification.Url);
        }
    }
}
