/*
 * Declares a handler, identified by ID, that decides whether an upserted entity (and its optional
 * prior state) should notify a subscription, builds that notification, and supplies a template for
 * in-app, email or SMS delivery.
 */
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Queries;

namespace Oblatec.Core.Common.Interfaces
{
    public interface ISubscriptionTypeHandler
    {
        string ID { get; }

        bool ShouldCreateNotification(Subscription subscription, DynamicEntity upserted, DynamicEntity old = null);

        Notification CreateNotification(DynamicEntity upserted, DynamicEntity old = null);

        string GetTemplate(TemplateType type);
    }

    public enum TemplateType
    {
        InApp,
        Email,
        Sms
    }
}
