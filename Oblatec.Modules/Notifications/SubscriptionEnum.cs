/*
 * Subscription keys as string constants; nameof makes each value equal its name.
 */
namespace Oblatec.Modules.Notifications
{
    public static class SubscriptionEnum
    {
        public const string NEW_REQUEST_IN_INBOX = nameof(NEW_REQUEST_IN_INBOX);

    }

}
