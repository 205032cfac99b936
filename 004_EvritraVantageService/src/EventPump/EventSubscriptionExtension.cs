/*
 * Extension methods that edit an existing event subscription by removing or merging subscription
 * arguments. They then wrap the edited arguments in a new subscription that keeps the old name and
 * carries freshly serialized JSON.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;

namespace Evritra.VantageService.EventPump
{
    static class EventSubscriptionExtension
    {
        /// <summary>
        /// Returns the edited subscription paired with the success flag from TryRemove. The first
        /// item is null when there is nothing to edit or when custom arguments were removed. A null
        /// toRemove throws NullReferenceException when its arguments are read.
        /// </summary>
        public static Tuple<EventSubscription, bool> Remove(this EventSubscription old, EventSubscription toRemove,
            out string[] removedItems)
        {
            if (old?.EventSubArgs == null)
            {
                removedItems = Array.Empty<string>();
                return new Tuple<EventSubscription, bool>(null, false);
            }

            var eventSubArgs = old.EventSubArgs;
            bool ret = eventSubArgs.TryRemove(toRemove.EventSubArgs, out removedItems);
            // A successful removal from CustomEventSubArgs yields no replacement subscription at
            // all, only the success flag.
            if (ret && eventSubArgs is CustomEventSubArgs)
            {
                return new Tuple<EventSubscription, bool>(null, true);
            }

            return new Tuple<EventSubscription, bool>(new EventSubscription
            {
                Name = old.Name,
                SubscriptionArgsJson = SerializationReflect.ToJson(eventSubArgs, eventSubArgs.GetType())
            }, ret);
        }

        public static EventSubscription Merge(this EventSubscription old, EventSubscription toMerge)
        {
            // With nothing to merge into, toMerge itself is returned, not a copy.
            if (old?.EventSubArgs == null)
            {
                return toMerge;
            }

            var eventSubArgs = old.EventSubArgs;
            eventSubArgs.AddOrUpdate(toMerge.EventSubArgs);
            return new EventSubscription()
            {
                Name = old.Name,
                SubscriptionArgsJson = SerializationReflect.ToJson(eventSubArgs, eventSubArgs.GetType())
            };
        }
    }
}
