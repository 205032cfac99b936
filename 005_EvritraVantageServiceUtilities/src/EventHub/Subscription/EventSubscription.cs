/*
 * Turns an event name and its JSON subscription arguments into the matching EventSubArgs type,
 * chosen by the name: session change, scheduler task, registry change, or custom arguments for any
 * other name. The parsed result is stamped with the event name, and it is dropped when it yields
 * no hashes, so callers get null for any subscription that cannot be used.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.EventHub.Subscription
{
    /// <summary>
    /// A subscription to an event by name, with its arguments as JSON.
    /// </summary>
    public class EventSubscription : Serialization<EventSubscription>
    {
        public string Name { get; set; }

        public string SubscriptionArgsJson { get; set; }

        /// <summary>
        /// The arguments parsed by the event name; null when they do not parse or leave nothing
        /// to listen for.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public EventSubArgs EventSubArgs
        {
            get
            {
                var args = Parse();
                if (args == null)
                {
                    return null;
                }
                args.EventName = Name;
                // Arguments that produce no hashes would match nothing, so they are treated the
                // same as arguments that failed to parse.
                return args.Hashes.Any() ? args : null;
            }
        }

        private EventSubArgs Parse()
        {
            try
            {
                switch (Name)
                {
                    case nameof(KnownEvents.SessionChange):
                    case nameof(KnownEvents.UnDelayedSessionChangeEvent):
                        // Empty arguments give default session change arguments instead of a null
                        // result.
                        return string.IsNullOrEmpty(SubscriptionArgsJson)
                            ? new SessionChangeSubArgs()
                            : JsonConvert.DeserializeObject<SessionChangeSubArgs>(SubscriptionArgsJson);
                    case nameof(KnownEvents.SchedulerTaskEvent):
                        // Missing arguments get no default here: an empty string gives no object,
                        // and arguments that fail IsValid are dropped as well.
                        var schedule = JsonConvert.DeserializeObject<ScheduleSubArgs>(SubscriptionArgsJson ?? string.Empty);
                        return schedule?.IsValid == true ? schedule : null;
                    case nameof(KnownEvents.RegistryChangeEvent):
                        return JsonConvert.DeserializeObject<RegistryChangeEventSubArgs>(SubscriptionArgsJson ?? string.Empty);
                    default:
                        return string.IsNullOrEmpty(SubscriptionArgsJson)
                            ? new CustomEventSubArgs()
                            : JsonConvert.DeserializeObject<CustomEventSubArgs>(SubscriptionArgsJson);
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is ArgumentException)
            {
                return null;
            }
        }
    }
}
