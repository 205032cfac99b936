/*
 * Watches the System log for two Kernel-Power event IDs and turns them into EventPump power
 * notifications: entering modern standby fires the event and then freezes the pump, and exiting
 * fires the event and then calls TimedKickOff. Start and Stop only switch the watcher on and off,
 * and no bookmark is kept, so entries written while stopped are never seen.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    internal class PowerEventSource : IKnownEventSource, IDisposable
    {
        private const string Source = "System";

        private const string Query =
            "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=506 or EventID=507)]]";

        private static readonly Lazy<PowerEventSource> InstanceLazy
            = new Lazy<PowerEventSource>(() => new PowerEventSource());

        private readonly EventLogWatcher _eventWatcher;

        /// <summary>
        /// If building the query or watcher throws, the error is logged and _eventWatcher stays
        /// null, so Start, Stop and Dispose do nothing.
        /// </summary>
        private PowerEventSource()
        {
            try
            {
                var elQuery = new EventLogQuery(Source, PathType.LogName, Query);

                _eventWatcher = new EventLogWatcher(elQuery) {Enabled = false};

                _eventWatcher.EventRecordWritten += OnEventRecordWritten;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }
        }

        public static PowerEventSource Instance => InstanceLazy.Value;

        public void Start()
        {
            if (_eventWatcher != null)
            {
                _eventWatcher.Enabled = true;
            }
        }

        public void Stop()
        {
            if (_eventWatcher != null)
            {
                _eventWatcher.Enabled = false;
            }
        }

        public void Dispose()
        {
            _eventWatcher?.Dispose();
        }

        private void OnEventRecordWritten(object sender, EventRecordWrittenEventArgs e)
        {
            try
            {
                if (e.EventRecord.Id == 506) // entering modern standby
                {
                    LogUtil.Logger.Trace("entering ModernStandby");
                    // The power event is fired before Freeze is called.
                    EventPump.Instance.FirePowerEvent(PowerTrigger.EnterModernStandby);

                    EventPump.Instance.Freeze();
                }
                else if (e.EventRecord.Id == 507) // exiting modern standby
                {
                    LogUtil.Logger.Trace("exiting ModernStandby");
                    EventPump.Instance.FirePowerEvent(PowerTrigger.ExitModernStandby);

                    EventPump.Instance.TimedKickOff();
                }
            }
            catch (Exception err)
            {
                LogUtil.Logger.Error(err.Message);
            }
        }
    }
}
