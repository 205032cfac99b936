using System;
using System.Threading;
using Evritra.VantageService.EventPump.KnownEventSource;
using Evritra.VantageService.Utilities.CollectionUtil;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Newtonsoft.Json;

namespace Evritra.VantageService.EventPump
{
    /// <summary>
    /// Raises every event to the subscribers' agents through EventTriggered, with its hash, and
    /// holds background work behind a gate. Fired events are queued and go out once the
    /// subscribers have registered and while the gate is open; KickOff opens the gate, TimedKickOff
    /// opens it after a delay, Freeze shuts it.
    /// </summary>
    public class EventPump
    {
        private static readonly TimeSpan KickOffDelay = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Each source starts and stops on its own, so one that cannot run here leaves the others
        /// running.
        /// </summary>
        private static readonly Func<IKnownEventSource>[] Sources =
        {
            () => NetworkEventSource.Instance,
            () => PowerEventSource.Instance,
            () => AppxDeploymentEventSource.Instance
        };

        private readonly ManualResetEventSlim _gate = new ManualResetEventSlim(false);
        private readonly ManualResetEventSlim _registered = new ManualResetEventSlim(false);
        private readonly EventDrivenQueue<Event> _queue = new EventDrivenQueue<Event>();
        private readonly Timer _kickOffTimer;

        private EventPump()
        {
            _kickOffTimer = new Timer(_ => KickOff());
        }

        public static EventPump Instance { get; } = new EventPump();

        public event EventHandler<VantageEventArgs> EventTriggered;

        public bool CanFireEvent { get; private set; }

        public void Start()
        {
            Run(() => AppxDeploymentEventSource.MonitorApps(new[] { Constants.ConsumerVantagePfn, Constants.CommercialVantagePfn, Constants.VantageBetaPfn }));
            foreach (var source in Sources)
            {
                Run(() => source().Start());
            }
            CanFireEvent = true;
            new Thread(Dispatch) { Name = "EventPumpThread", IsBackground = true }.Start();
            LogUtil.Logger.Info("Event pump started");
        }

        public void Stop()
        {
            CanFireEvent = false;
            _queue.Dispose();
            foreach (var source in Sources)
            {
                Run(() => source().Stop());
            }
        }

        public void KickOff()
        {
            _gate.Set();
        }

        public void TimedKickOff()
        {
            _kickOffTimer.Change(KickOffDelay, Timeout.InfiniteTimeSpan);
        }

        public void Freeze()
        {
            _kickOffTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _gate.Reset();
        }

        public void EventRegistered()
        {
            _registered.Set();
        }

        /// <summary>
        /// Waits while the gate is shut.
        /// </summary>
        public void GainExecutionPermission()
        {
            _gate.Wait();
        }

        public void FireEvent(Event ev)
        {
            _queue.Enqueue(ev);
        }

        public void FireUndelayedSessionChangeEvent(Event ev)
        {
            Raise(ev);
        }

        /// <summary>
        /// Goes out at once, so entering standby is heard before Freeze.
        /// </summary>
        public void FirePowerEvent(PowerTrigger trigger)
        {
            Raise(new Event { Name = "PowerEvent", EventArgs = JsonConvert.SerializeObject(new { Trigger = trigger }) });
        }

        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Event source failed: " + e.Message);
            }
        }

        private void Dispatch()
        {
            while (_queue.TryDequeue(out var ev, null, Timeout.Infinite))
            {
                _registered.Wait();
                _gate.Wait();
                Raise(ev);
            }
        }

        private void Raise(Event ev)
        {
            try
            {
                EventTriggered?.Invoke(this, new VantageEventArgs { Event = ev, EventHash = EventSubArgs.GetEventHash(ev) });
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Failed to raise " + ev?.Name + ": " + e.Message);
            }
        }
    }
}
