/*
 * Singleton event agent named "this" that lets code inside the service react to self-select
 * changes and to session logons or unlocks. InitializeEventSubscription registers both
 * subscriptions and can fake a logon at startup. FireEvent then parses incoming events by name and
 * raises SessionChangeEvent or SelfSelectChangeEvent for in-process listeners.
 */
using System;
using System.Threading.Tasks;
using Evritra.VantageService.ContractHandler.CustomerInfo.SelfSelect;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.EventPump
{
    internal class InServiceEventAgent : EventAgent
    {
        public static InServiceEventAgent Instance { get; } = new InServiceEventAgent();

        public event EventHandler<SessionChangeEventArgs> SessionChangeEvent;
        public event EventHandler<SelfSelectConfig> SelfSelectChangeEvent;

        /// <summary>
        /// Private, so Instance is the only agent this class creates; "this" is also the name
        /// EventResponder maps the service's own process id to.
        /// </summary>
        private InServiceEventAgent() : base("this")
        {
        }

        private const string SelfSelectChanged = "SelfSelectChanged";

        public override void InitializeEventSubscription(bool simulateLogon)
        {
            RegisterEvent(new EventSubscription
            {
                Name = SelfSelectChanged
            });

            // Only logon and unlock triggers are subscribed; other session changes are not
            // requested.
            RegisterEvent(new EventSubscription
            {
                Name = KnownEvents.SessionChange.ToString(),
                SubscriptionArgsJson = new SessionChangeSubArgs
                {
                    Triggers = new[]
                    {
                        SessionChangeTrigger.SessionLogon,
                        SessionChangeTrigger.SessionUnlock
                    }
                }.ToJson()
            });

            // When simulateLogon is set, a background task fires a synthetic SessionLogon for
            // session 1. It goes both through the normal pump and as an undelayed session change,
            // and failures there are ignored so they never reach the caller.
            if (simulateLogon)
                Task.Run(() =>
                {
                    try
                    {
                        var args = new SessionChangeEventArgs
                        {
                            Trigger = SessionChangeTrigger.SessionLogon,
                            SessionId = 1
                        };

                        var @event = new Evritra.VantageService.Utilities.EventHub.EventArgs.Event
                        {
                            Name = KnownEvents.SessionChange.ToString(),
                            EventArgs = args.ToJson()
                        };

                        var undelayedEvent = new Evritra.VantageService.Utilities.EventHub.EventArgs.Event
                        {
                            Name = KnownEvents.UnDelayedSessionChangeEvent.ToString(),
                            EventArgs = args.ToJson()
                        };

                        Evritra.VantageService.EventPump.EventPump.Instance.FireEvent(@event);
                        Evritra.VantageService.EventPump.EventPump.Instance.FireUndelayedSessionChangeEvent(undelayedEvent);
                    }
                    catch (Exception)
                    {
                    }
                });
        }

        /// <summary>
        /// Dispatches on the event name: SessionChange and SelfSelectChanged are parsed and raised,
        /// and other names are ignored. Parse or handler exceptions are logged as warnings and
        /// swallowed, and the result is always 0.
        /// </summary>
        public override int FireEvent(Utilities.EventHub.EventArgs.Event ev)
        {
            try
            {
                if (ev.Name == KnownEvents.SessionChange.ToString())
                {
                    var args = SessionChangeEventArgs.FromJson(ev.EventArgs);
                    OnSessionChangeEvent(args);
                }
                else if (ev.Name == SelfSelectChanged)
                {
                    var selfSelectConfig = SelfSelectConfig.FromJson(ev.EventArgs);
                    OnSelfSelectChanged(selfSelectConfig);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
                // eat the exception here
            }
            return 0;
        }

        /// <summary>
        /// Handlers run synchronously on the thread that called FireEvent; with no subscribers
        /// nothing happens.
        /// </summary>
        private void OnSelfSelectChanged(SelfSelectConfig selfSelectConfig)
        {
            SelfSelectChangeEvent?.Invoke(this, selfSelectConfig);
        }

        private void OnSessionChangeEvent(SessionChangeEventArgs sessionChange)
        {
            SessionChangeEvent?.Invoke(this, sessionChange);
        }
    }
}
