/*
 * Starts event subscriptions on a background task and returns without waiting: first one agent per
 * addin from SubscriptionManager, then the agent named "this" with the simulateLogon flag, and
 * last the event pump is told that registration is done.
 */
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe;
using Evritra.VantageService.ContractHandler.EventPump;
using Evritra.VantageService.EventPump;
using Evritra.VantageService.EventPump.KnownEventSource;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.VantageService.Addin
{
    public class EventRegister
    {
        public static void RegisterEvents(bool simulateLogon)
        {
            Task.Run(() =>
            {
                // One try covers all three steps, so any failure, even for a single addin, skips
                // everything after it and is only logged.
                try
                {
                    SubscribeEventsForAddins();
                    EventAgent.GetAgent("this").InitializeEventSubscription(simulateLogon);
                    Evritra.VantageService.EventPump.EventPump.Instance.EventRegistered();

                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message);
                }
            });
        }
        
        private static void SubscribeEventsForAddins()
        {
            foreach (var addin in SubscriptionManager.GetAllAddins())
            {
                EventAgent.GetAgent(addin.Name).InitializeEventSubscription(false);
            }       
        }
    }
}
