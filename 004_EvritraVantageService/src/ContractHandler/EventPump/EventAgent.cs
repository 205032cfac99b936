/*
 * Routes pumped events to subscribers. A static registry maps subscriber names to agents. GetAgent
 * creates an agent on first use and attaches its OnEvent to the EventPump: the in-service
 * singleton for "this", an add-in agent for names ending in "Addin", and a plain agent otherwise.
 * RemoveAgent detaches an agent and clears it. Each agent drops events whose hash is not in its
 * listening set and hands the rest to FireEvent, which raises EventFired or, for add-ins, sends
 * the event to the add-in host. The add-in agent also checks changes against the add-in's manifest
 * and keeps its subscriptions in an XML file that is replayed at initialization. Agents named by a
 * numeric process id remove themselves when that process exits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Evritra.VantageService.Addin;
using Evritra.VantageService.ConfigService;
using Evritra.VantageService.EventPump;
using Evritra.VantageService.EventPump.KnownEventSource;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.subscription;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.StringUtil;

namespace Evritra.VantageService.ContractHandler.EventPump
{
    using System.IO;

    /// <summary>
    /// The error code travels in HResult, for example 403 for a subscription that is not allowed.
    /// </summary>
    [Serializable]
    internal class EventSubscribeException : Exception
    {
        public EventSubscribeException(int errorCode, string message) : base(message)
        {
            HResult = errorCode;
        }
    }

    internal partial class EventAgent
    {
        /// <summary>
        /// Shared by all agents and keyed by subscriber name; GetAgent and RemoveAgent change it
        /// under a per-name lock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EventAgent> Agents = new ConcurrentDictionary<string, EventAgent>();

        /// <summary>
        /// Keyed by subscription name, so each event name holds at most one subscription entry.
        /// </summary>
        protected readonly ConcurrentDictionary<string, EventSubscription> RegisteredEvents = new ConcurrentDictionary<string, EventSubscription>();

        /// <summary>
        /// Guards _listeningEventHashes, a plain HashSet that pump callbacks read in OnEvent while
        /// unregistering and cleanup change it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly HashSet<string> _listeningEventHashes = new HashSet<string>();

        protected EventAgent(string name)
        {
            // A name that parses as an integer is treated as a process id, for example "1234"
            // links the agent's lifetime to process 1234.
            if (int.TryParse(name, out var pid))
            {
                MoniterProcessExit(name, pid);
            }
        }

        public event EventHandler<Event> EventFired;

        public static void RemoveAgent(string subscriber)
        {
            // Takes the same per-name lock as GetAgent, so removing and creating an agent for one
            // subscriber cannot interleave.
            lock (StringLocker.GetLockObject(subscriber))
            {
                if (Agents.TryRemove(subscriber, out var eventAgent))
                {
                    eventAgent.Destroy();
                }
            }
        }

        /// <summary>
        /// Detaches every agent from the pump but leaves it in the registry, so a later GetAgent
        /// returns the same agent without attaching it again.
        /// </summary>
        public static void StopEventDispatcher()
        {
            foreach (var agent in Agents.Values)
            {
                Evritra.VantageService.EventPump.EventPump.Instance.EventTriggered -= agent.OnEvent;
            }
        }

        public static EventAgent GetAgent(string subscriber)
        {
            EventAgent agent;
            lock (StringLocker.GetLockObject(subscriber))
            {
                if (Agents.TryGetValue(subscriber, out var existingAgent))
                {
                    agent = existingAgent;
                }
                else
                {
                    if (subscriber.Equals("this"))
                    {
                        agent = InServiceEventAgent.Instance;
                    }
                    else
                    {
                        // The suffix check is case-sensitive, so "FooAddin" gets an
                        // AddinEventAgent but "Fooaddin" gets a plain agent.
                        agent = subscriber.EndsWith("Addin", StringComparison.InvariantCulture) ? new AddinEventAgent(subscriber) : new EventAgent(subscriber);
                    }

                    Agents[subscriber] = agent;
                    // The agent is attached only when it is created, so each registered agent gets
                    // OnEvent once.
                    Evritra.VantageService.EventPump.EventPump.Instance.EventTriggered += agent.OnEvent;
                }
            }

            return agent;
        }

        public static DateTime GetNextRunTime(string taskName)
        {
            return SchedulerEventSource.Instance.GetNextRuntime(taskName);
        }

        public virtual void InitializeEventSubscription(bool simulateLogon)
        {
        }

        public virtual int FireEvent(Event ev)
        {
            // Returns 0 whether or not anyone handles the event.
            EventFired?.Invoke(this, ev);
            return 0;
        }

        public virtual int RegisterEvent(EventSubscription eventSubscription)
        {
            SubScribeEvent(eventSubscription);
            return 0;
        }

        public virtual Tuple<EventSubscription, bool> UnRegisterEvent(EventSubscription eventSubscription)
        {
            // existedEvent is null when nothing is registered under that name, and it is passed to
            // Remove as it is.
            RegisteredEvents.TryGetValue(eventSubscription.Name, out var existedEvent);
            var sub = EventSubscriptionExtension.Remove(existedEvent, eventSubscription, out var removedHashes);
            // Item2 means Remove actually dropped something; only then are event sources released
            // and the removed hashes taken out of the listening set.
            if (sub.Item2)
            {
                //some actual unsubscribe steps needs to be done.
                if (eventSubscription.Name.Equals($"{KnownEvents.SchedulerTaskEvent}", StringComparison.InvariantCultureIgnoreCase))
                {
                    //it's a scheduled event, stop it and release related resource. remove the task from windows schedule if necessary.
                    SchedulerEventSource.Instance.DeleteTask(eventSubscription.EventSubArgs as ScheduleSubArgs);
                }
                else if (eventSubscription.Name.Equals($"{KnownEvents.RegistryChangeEvent}", StringComparison.InvariantCultureIgnoreCase))
                {
                    //Registry Change Event
                    RegistryChangeEventSource.Instance.Unregister(eventSubscription.EventSubArgs as RegistryChangeEventSubArgs);
                }

                try
                {
                    lock (_lock)
                    {
                        _listeningEventHashes.ExceptWith(removedHashes);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn("Failed to remove the removed items from our listeningHashes, " + ex.Message);
                }
            }

            // The remaining subscription is stored first and then deleted again if it is null or
            // has no arguments, so empty entries do not stay in RegisteredEvents.
            RegisteredEvents[eventSubscription.Name] = sub.Item1;
            //double check to remove null event subscription
            if (sub.Item1?.EventSubArgs == null)
            {
                RegisteredEvents.TryRemove(eventSubscription.Name, out _);
            }
            return sub;
        }

        public FullEventSubscrition GetFullEventSubscription()
        {
            // Returns a snapshot array; later registrations do not change it.
            return new FullEventSubscrition { EventSubscriptions = RegisteredEvents.Values.ToArray() };
        }

        /// <summary>
        /// Clears only this agent's bookkeeping; scheduler tasks and registry watches are not
        /// released here.
        /// </summary>
        protected virtual void CleanupOnExit()
        {
            try
            {
                RegisteredEvents.Clear();
                lock (_lock)
                {
                    _listeningEventHashes.Clear();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        private static void MoniterProcessExit(string name, int pid)
        {
            try
            {
                // If the process has already exited, this throws, the error is logged, and the
                // agent stays until RemoveAgent is called elsewhere.
                var process = Process.GetProcessById(pid);
                process.EnableRaisingEvents = true;
                process.Exited += (sender, args) =>
                {
                    RemoveAgent(name);
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message ?? "");
            }
        }

        /// <summary>
        /// The lock covers only the hash lookup, so FireEvent and its handlers run outside it.
        /// </summary>
        private void OnEvent(object sender, VantageEventArgs ev)
        {
            try
            {
                //0. Filter based on full event name with eventargs
                lock (_lock)
                {
                    if (!_listeningEventHashes.Contains(ev.EventHash))
                    {
                        return;
                    }
                }

                // Step 1. Special handling for ProcessMonitorEvent
                //Process Regex matches, . since regex is too general we here filter all raw events for process event source
                if (ev.EventHash.StartsWith("ProcessMonitorEvent_Regex_"))
                {
                    if (RegisteredEvents.TryGetValue("ProcessMonitorEvent", out var sub)
                        && sub.EventSubArgs.ShouldHandleEvent(ev.Event))
                    {
                        FireEvent(ev.Event);
                    }
                }
                else
                {
                    FireEvent(ev.Event);
                }
            }
            catch (Exception ex)
            {
                // Handler failures are logged here and not rethrown.
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Handlers are cleared and the agent is detached before cleanup, so no event is forwarded
        /// while the registrations are emptied.
        /// </summary>
        private void Destroy()
        {
            EventFired = null;
            Evritra.VantageService.EventPump.EventPump.Instance.EventTriggered -= OnEvent;
            CleanupOnExit();
        }
    }

    /// <summary>
    /// Agent for one add-in. It sends events to the add-in host and saves its subscription set to
    /// an XML file named after the add-in after every register or unregister.
    /// </summary>
    internal class AddinEventAgent : EventAgent
    {
        private static readonly string EventPumpFolder = VantageConfigUtil.ServiceConfigRoot + "\\EventPump\\";

        private readonly string _addinName;
        private readonly string _subscriptionStorePath;

        public AddinEventAgent(string addinName) : base(addinName)
        {
            _addinName = addinName;
            _subscriptionStorePath = EventPumpFolder + "\\" + _addinName + ".xml";
        }

        /// <summary>
        /// Replays in a fixed order: saved subscriptions first, then the manifest's subscriptions,
        /// then the manifest's unsubscriptions, so the unsubscriptions have the last word.
        /// </summary>
        public override void InitializeEventSubscription(bool simulateLogon)
        {
            try
            {
                var manifest = Subscription.SubscriptionManager.GetAddinByName(_addinName);
                if (manifest == null)
                {
                    LogUtil.Logger.Warn("No manifest found for " + _addinName);
                    return;
                }

                try
                {
                    // load sub store : eventSubscriptions
                    if (File.Exists(_subscriptionStorePath))
                    {
                        // A broken or unreadable store is logged at Info, and the manifest is
                        // still processed.
                        var savedSubscription = SerializeUtil.Serialization<FullEventSubscrition>.FromXml(File.ReadAllText(_subscriptionStorePath));
                        if (savedSubscription.EventSubscriptions != null)
                        {
                            var eventSubscriptions = IgnoreUndelayedEvent(savedSubscription.EventSubscriptions);
                            foreach (var eventSubscription in eventSubscriptions)
                            {
                                // Load Eventsubscription from store
                                SubScribeEvent(eventSubscription);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Info(ex.Message ?? "");
                }

                // Load Subscription from manifest
                if (manifest.EventSubscriptions != null)
                {
                    foreach (var eventSubscription in manifest.EventSubscriptions)
                    {
                        // Load Eventsubscription from manifest
                        SubScribeEvent(eventSubscription);
                    }
                }

                // Load Unsubscription from manifest
                if (manifest.EventUnSubscriptions != null)
                {
                    // This calls the override, so each entry is checked by ValidateEvent and the
                    // store is saved again; an exception stops the rest of the loop and is logged
                    // by the outer catch.
                    foreach (var eventUnSubscription in manifest.EventUnSubscriptions)
                    {
                        // Load EventUnSubscription from manifest
                        UnRegisterEvent(eventUnSubscription);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message ?? "");
            }
        }

        public override int FireEvent(Event ev)
        {
            //special handling: start addin if needed
            var addin = AddinHostManager.GetRunningAddin(_addinName);
            // InitializeEvent and DeInitializeEvent go only to an add-in that GetRunningAddin
            // finds; every other event uses GetByAddinName instead.
            if (ev.Name != nameof(KnownEvents.InitializeEvent) && ev.Name != nameof(KnownEvents.DeInitializeEvent))
            {
                addin = AddinHostManager.GetByAddinName(_addinName);
            }
            if (addin == null)
            {
                LogUtil.Logger.Error($"Forward event to {_addinName} but addin is not running");
            }

            // With no add-in the event is dropped after logging, and 0 is still returned.
            addin?.SendEvent(ev);
            return 0;
        }

        public override int RegisterEvent(EventSubscription eventSubscription)
        {
            // SaveLatestEventSubscription is handed to a DisposeAction that is disposed at the end
            // of the using block, including when ValidateEvent throws.
            using (new DisposeAction(SaveLatestEventSubscription))
            {
                ValidateEvent(eventSubscription);
                SubScribeEvent(eventSubscription);

                return 0;
            }
        }

        public override Tuple<EventSubscription, bool> UnRegisterEvent(EventSubscription eventSubscription)
        {
            using (new DisposeAction(SaveLatestEventSubscription))
            {
                ValidateEvent(eventSubscription);
                return base.UnRegisterEvent(eventSubscription);
            }
        }

        /// <summary>
        /// Without manifest subscriptions every change is allowed, even the undelayed event.
        /// Otherwise the undelayed event needs a non-empty cloud allow list naming this add-in, and
        /// any subscription that overlaps a manifest entry is refused with 403.
        /// </summary>
        private void ValidateEvent(EventSubscription eventSubscription)
        {
            var manifest = Subscription.SubscriptionManager.GetAddinByName(_addinName);
            if (manifest?.EventSubscriptions == null)
            {
                return;
            }

            if (eventSubscription.Name == nameof(KnownEvents.UnDelayedSessionChangeEvent))
            {
                var allowedAddins = VantageConfigService.Instance.CloudConfig?.EventPumpSettings?.UndelayedSessionChangeSettings?.AllowedAddins;
                if (allowedAddins != null &&
                    allowedAddins.Any())
                {
                    if (!allowedAddins.Contains(_addinName))
                    {
                        throw new EventSubscribeException(403,
                            $"{nameof(KnownEvents.UnDelayedSessionChangeEvent)} Events is not allow {_addinName} to register");
                    }
                }
                else
                {
                    throw new EventSubscribeException(403,
                        $"{nameof(KnownEvents.UnDelayedSessionChangeEvent)} Events is not support");
                }
            }
            foreach (var eventSub in manifest.EventSubscriptions)
            {
                // Remove serves only as an overlap test here; its result subscription is thrown
                // away and the manifest is not changed.
                if (EventSubscriptionExtension.Remove(eventSub, eventSubscription, out var props).Item2)
                {
                    // 1. None EventSubArgs events doesn't allow user set subscription
                    // 2. if eventsub is matched by manifest, it also doesn't allow client modi it.
                    throw new EventSubscribeException(403,
                        $"Events Defined in addinManifest is not allowed to Modify");
                }
            }
        }

        /// <summary>
        /// Rewrites the whole current set each time; write failures are logged and the in-memory
        /// state stays as it is.
        /// </summary>
        private void SaveLatestEventSubscription()
        {
            try
            {
                var existed = GetFullEventSubscription();
                if (!Directory.Exists(EventPumpFolder))
                {
                    Directory.CreateDirectory(EventPumpFolder);
                }

                File.WriteAllText(_subscriptionStorePath, existed.ToXml());
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message ?? "");
            }
        }

        /// <summary>
        /// The undelayed event stays only when the local setting
        /// "UndelayedSessionChangeEventAddins" holds a JSON list with this add-in. With
        /// ["FooAddin"], FooAddin keeps it and BarAddin loses it; without the setting, every add-in
        /// loses it.
        /// </summary>
        private EventSubscription[] IgnoreUndelayedEvent(EventSubscription[] eventSubscriptions)
        {
            // Items are removed from a copy while the original array is iterated, so the loop
            // never changes the collection it is walking.
            var eventSubs = eventSubscriptions.ToList();
            foreach (var it in eventSubscriptions)
            {
                if (it.Name == nameof(KnownEvents.UnDelayedSessionChangeEvent))
                {
                    var configSettings = VantageConfigService.Instance.Settings;
                    if (configSettings.ContainsKey("UndelayedSessionChangeEventAddins"))
                    {
                        var enabledAddins = SerializeUtil.Serialization<List<string>>.FromJson(configSettings["UndelayedSessionChangeEventAddins"]);
                        if (!enabledAddins.Contains(_addinName))
                        {
                            eventSubs.Remove(it);
                        }
                    }
                    else
                    {
                        eventSubs.Remove(it);
                    }
                }
            }

            return eventSubs.ToArray();
        }
    }
}
