/*
 * Takes in one event subscription for EventAgent. It keeps a single merged subscription per name
 * in RegisteredEvents and adds that subscription's hashes to the set the agent listens for. It
 * then hands scheduler and registry arguments to their event sources.
 */
using System;
using Evritra.VantageService.EventPump;
using Evritra.VantageService.EventPump.KnownEventSource;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;

namespace Evritra.VantageService.ContractHandler.EventPump
{
    internal partial class EventAgent
    {
        /// <summary>
        /// Merges the subscription into this agent's, listens for its hashes, and sets up what it
        /// needs: the scheduled tasks of a SchedulerTaskEvent, the registry watch of a
        /// RegistryChangeEvent. The mirror of UnRegisterEvent.
        /// </summary>
        protected void SubScribeEvent(EventSubscription eventSubscription)
        {
            var args = eventSubscription.EventSubArgs;
            if (args == null)
            {
                // No entry is stored and no hash is added.
                LogUtil.Logger.Warn("Ignored subscription " + eventSubscription.Name + " without valid arguments");
                return;
            }

            // For a name seen for the first time, existedEvent is left at its default and goes
            // into Merge as it is.
            RegisteredEvents.TryGetValue(eventSubscription.Name, out var existedEvent);
            var merged = existedEvent.Merge(eventSubscription);
            RegisteredEvents[eventSubscription.Name] = merged;
            lock (_lock)
            {
                // Hashes are only added here; a hash already present leaves the set unchanged.
                _listeningEventHashes.UnionWith(merged.EventSubArgs.Hashes);
            }

            try
            {
                // The name is compared with the text of the KnownEvents value, ignoring case.
                // Other events need nothing beyond their hashes.
                if (eventSubscription.Name.Equals($"{KnownEvents.SchedulerTaskEvent}", StringComparison.InvariantCultureIgnoreCase))
                {
                    SchedulerEventSource.Instance.CreateTasks(args as ScheduleSubArgs);
                }
                else if (eventSubscription.Name.Equals($"{KnownEvents.RegistryChangeEvent}", StringComparison.InvariantCultureIgnoreCase))
                {
                    RegistryChangeEventSource.Instance.Register(args as RegistryChangeEventSubArgs);
                }
            }
            catch (Exception ex)
            {
                // The subscription stays merged and its hashes stay listened for even when this
                // setup fails.
                LogUtil.Logger.Warn("Failed to set up " + eventSubscription.Name + ": " + ex.Message);
            }
        }
    }
}
