using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>
    /// A subscription's arguments: the variants of its event it listens for, each known by a hash.
    /// GetEventHash gives an event's hash by the same rule, so an event reaches the subscriptions
    /// that hold its hash. A subscription without arguments listens for its event by name.
    /// </summary>
    public abstract class EventSubArgs : Serialization<EventSubArgs>
    {
        /// <summary>
        /// The name of the subscription these arguments belong to.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public string EventName { get; internal set; }

        [JsonIgnore]
        [XmlIgnore]
        public abstract IEnumerable<string> Hashes { get; }

        /// <summary>
        /// SessionChange and UnDelayedSessionChangeEvent by trigger, ScheduledTaskTimeUp by task,
        /// every other event by name.
        /// </summary>
        public static string GetEventHash(Event ev)
        {
            switch (ev.Name)
            {
                case nameof(KnownEvents.SessionChange):
                case nameof(KnownEvents.UnDelayedSessionChangeEvent):
                    return Hash(ev.Name, SessionChangeEventArgs.FromJson(ev.EventArgs).Trigger.ToString());
                case nameof(KnownEvents.ScheduledTaskTimeUp):
                    return Hash(ev.Name, ScheduleEventArgs.FromJson(ev.EventArgs).TaskName);
                default:
                    return ev.Name;
            }
        }

        public bool ShouldHandleEvent(Event ev)
        {
            return Hashes.Contains(GetEventHash(ev));
        }

        /// <summary>
        /// Adds the other subscription's variants, updating those already held.
        /// </summary>
        public void AddOrUpdate(EventSubArgs toMerge)
        {
            if (toMerge != null && toMerge.GetType() == GetType())
            {
                Merge(toMerge);
            }
        }

        /// <summary>
        /// Takes the other subscription's variants away; true when any went. removedItems are the
        /// hashes no longer listened for.
        /// </summary>
        public bool TryRemove(EventSubArgs toRemove, out string[] removedItems)
        {
            var before = Hashes.ToList();
            var removed = toRemove != null && toRemove.GetType() == GetType()
                && string.Equals(toRemove.EventName, EventName, StringComparison.OrdinalIgnoreCase)
                && Remove(toRemove);
            removedItems = removed ? before.Except(Hashes).ToArray() : Array.Empty<string>();
            return removed;
        }

        internal static string Hash(string eventName, string variant)
        {
            return eventName + "_" + variant;
        }

        protected abstract void Merge(EventSubArgs other);

        protected abstract bool Remove(EventSubArgs other);
    }
}
