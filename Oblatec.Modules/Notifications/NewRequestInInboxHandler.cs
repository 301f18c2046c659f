/*
 * Decides for each subscription of the new-request-in-inbox type whether a saved entity deserves a
 * notification, builds that notification, and supplies its message templates. SubscriptionManager
 * calls ShouldCreateNotification per active subscription, then CreateNotification, and later
 * GetTemplate when it sends e-mail or SMS, filling {content} and {url}.
 */
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Queries;

namespace Oblatec.Modules.Notifications
{
    /// <summary>
    /// NEW_REQUEST_IN_INBOX: a new request in the inbox that the subscription's condition names
    /// ({"inboxID": ...}), saved by somebody else than the subscriber.
    /// </summary>
    public class NewRequestInInboxHandler : ISubscriptionTypeHandler
    {
        public string ID => SubscriptionEnum.NEW_REQUEST_IN_INBOX;

        public bool ShouldCreateNotification(Subscription subscription, DynamicEntity upserted, DynamicEntity old = null)
        {
            // A null or empty condition gives a null inbox ID, which then matches only requests
            // whose InboxID is also null. A condition that is not valid JSON makes Parse throw.
            var inboxID = string.IsNullOrEmpty(subscription.Condition) ? null : JObject.Parse(subscription.Condition).Value<string>("inboxID");
            // old == null limits this to newly inserted entities, so updates never notify.
            // Requests the subscriber created are skipped.
            return old == null
                && upserted.Value<string>("eClass") == "Request"
                && upserted.Value<string>("InboxID") == inboxID
                && upserted.Value<string>("CreatedBy") != subscription.UserID;
        }

        public Notification CreateNotification(DynamicEntity upserted, DynamicEntity old = null)
        {
            // Content and Url end up in the {content} and {url} placeholders. TemplateVariables
            // stores the request and inbox IDs as a JSON string.
            return new Notification
            {
                Content = $"New request {upserted.ID} in inbox {upserted.Value<string>("InboxID")}: {upserted.Value<string>("Name")}",
                Url = "/#/request/" + upserted.ID,
                TemplateVariables = new JObject { { "requestID", upserted.ID }, { "inboxID", upserted.Value<string>("InboxID") } }.ToString()
            };
        }

        public string GetTemplate(TemplateType type)
        {
            switch (type)
            {
                case TemplateType.Email:
                    return "<p>{content}</p><p><a href=\"{url}\">Open the request</a></p>";
                case TemplateType.Sms:
                    return "{content}";
                // This text also serves SubscriptionManager as the e-mail and SMS subject, since
                // it asks for the InApp template.
                default:
                    return "New request in your inbox";
            }
        }
    }
}
