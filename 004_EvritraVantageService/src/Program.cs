using System.ServiceProcess;
using System.Threading;
using Evritra.VantageService.Addin;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.VantageService
{
    public static class Program
    {
        public static void Main()
        {
            ServiceBase.Run(new VantageServiceHost());
        }
    }

    /// <summary>
    /// The Windows service EvritraVantageService around VantageService.
    /// </summary>
    internal class VantageServiceHost : ServiceBase
    {
        private readonly VantageService _service = new VantageService();

        public VantageServiceHost()
        {
            ServiceName = "EvritraVantageService";
            CanHandleSessionChangeEvent = true;
        }

        /// <summary>
        /// Start blocks until a user is logged on or a companion app connects, so it runs on its
        /// own thread.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            new Thread(() => _service.Start()) { Name = "VantageServiceStart", IsBackground = true }.Start();
        }

        protected override void OnStop()
        {
            _service.Stop();
        }

        /// <summary>
        /// A logon may let the service start; every change goes to the add-in hosts' session and
        /// out as SessionChange events, delayed and undelayed.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            if (changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                _service.UserLoggedOn();
            }
            AddinHost.SetActiveSessionId(changeDescription.SessionId);
            var args = new SessionChangeEventArgs
            {
                Trigger = (SessionChangeTrigger)changeDescription.Reason,
                SessionId = changeDescription.SessionId
            }.ToJson();
            EventPump.EventPump.Instance.FireEvent(new Event { Name = KnownEvents.SessionChange.ToString(), EventArgs = args });
            EventPump.EventPump.Instance.FireUndelayedSessionChangeEvent(new Event { Name = KnownEvents.UnDelayedSessionChangeEvent.ToString(), EventArgs = args });
        }
    }
}
