/*
 * Carries all of one subscriber's event subscriptions as a single serializable array.
 */
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.Contract.subscription
{
    /// <summary>
    /// All of one subscriber's subscriptions.
    /// </summary>
    public class FullEventSubscrition : Serialization<FullEventSubscrition>
    {
        public EventSubscription[] EventSubscriptions { get; set; }
    }
}
