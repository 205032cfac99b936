/*
 * Launches one addin in its own process and relays requests and events to it over RPC at a
 * per-host Endpoint. The constructor validates the addin folder, creates a named ready event,
 * launches the process, records its pid in AddinHostManager.AddinPidMap and then waits for the
 * event. After that, requests, events, SetIdle and keep-alive calls drive a shared AddinFsm, and
 * its Terminating event triggers notify-then-kill. IsAlive combines the FSM state with an exit
 * flag that is set by the process Exited event or by an unavailable-server reply.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Evritra.Vantage;
using Evritra.Vantage.RpcCommon;
using Evritra.VantageService.ConfigService;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.ProcessUtil;
using Vanara.PInvoke;
using Event = Evritra.VantageService.Utilities.EventHub.EventArgs.Event;
using static Vanara.PInvoke.Kernel32;

namespace Evritra.VantageService.Addin
{
    public class AddinHost : IDisposable
    {
        private readonly Process _process;

        private readonly AddinFsm _fsm;
        /// <summary>
        /// Never cleared, so once it is set IsAlive stays false for this host.
        /// </summary>
        private bool _processExited;
        private static readonly EventWaitHandleAccessRule AllowEveryoneSetEvent = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), EventWaitHandleRights.Modify, AccessControlType.Allow);
        private static readonly EventWaitHandleAccessRule AllowSystemFullControl = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow);
        /// <summary>
        /// Shared by all hosts and read only at launch, so SetActiveSessionId affects only hosts
        /// constructed afterwards.
        /// </summary>
        private static uint _sessionId =  ProcessLauncher.GetLoggedInUserSessionId();

        internal AddinHost(AddinManifest addin)
        {
            // Every addin except an elevated non-interactive one is launched into a user session,
            // so that session must be active.
            if (!addin.IsElevatedAddin || addin.Interactive)
            {
                if (!AddinHostManager.DetectActiveSessionIn30Seconds())
                {
                    throw new Exception($"cannot find active session in 30 seconds. lastError: {Marshal.GetLastWin32Error()}");
                }
            }
            // For name Foo and version 1.0, the folder is AddinRoot\Foo\1.0 and the dll is
            // AddinRoot\Foo\1.0\Foo.dll.
            AddinValidator.ValidateAddinFolder(SubscriptionManager.AddinRoot + "\\" + addin.Name + "\\" + addin.Version);
            Name = addin.Name;
            _fsm = new AddinFsm();
            var dllPath = SubscriptionManager.AddinRoot + "\\" + addin.Name + "\\" + addin.Version + "\\" + addin.Name + ".dll";
            var fullPath = AddinHostValidator.GetAddinHostPath(dllPath, addin.Name);
            // The N format gives 32 hex digits without dashes, so each host gets its own RPC
            // address and ready-event name, even for the same addin.
            Endpoint = $"{addin.Name}.{Guid.NewGuid():N}";
            var parameter = $"{Name} {dllPath} {Endpoint} {ServiceRunningSignal.SignalId} {GetAddinIdleTimeout(Name)}";

            var security = new EventWaitHandleSecurity();
            security.AddAccessRule(AllowSystemFullControl);
            if (addin.RunAs == RunAs.LocalService)
            {
                // Only LocalService addins give Everyone the Modify right on the ready event;
                // SYSTEM always has full control.
                security.AddAccessRule(AllowEveryoneSetEvent);
            }
            // Created before launch, so it exists whenever the child opens it; because it is
            // manual-reset, once set it stays set for the wait below.
            using (var addinSignal = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\VantageAddin" + Endpoint, out _, security))
            {
                using(ProcessLauncher launcher = new ProcessLauncher())
                {
                    // Elevated and interactive: user session with interactive set; elevated only:
                    // LaunchProcess with no session; otherwise: user session in _sessionId.
                    _process = addin.IsElevatedAddin ? 
                        (addin.Interactive ? launcher.LaunchUserProcessOnSession(fullPath, parameter, _sessionId, null, false, interactive: true) : launcher.LaunchProcess(fullPath,parameter, false)):
                        launcher.LaunchUserProcessOnSession(fullPath, parameter, _sessionId, null, false);

                    if (_process == null)
                    {
                        throw new ArgumentNullException($"Not Able to create Process for {addin.Name}, LastError:{Marshal.GetLastWin32Error()}");
                    }
                    
                    // A later host with the same key overwrites the stored pid.
                    var key = AddinHostManager.GetUserName(addin) + "-" + addin.Name;
                    AddinHostManager.AddinPidMap[key] = _process.Id;
                    LogUtil.Logger.Info($"{key}({_process.Id}) created!");
                    
                    _process.EnableRaisingEvents = true;
                    _process.Exited += OnProcessOnExited;
                    // Up to 10 waits of 3 seconds, 30 seconds in all, ending as soon as the event
                    // is set; a timeout does not fail construction.
                    int waits = 0;
                    while (waits++ < 10 && !addinSignal.WaitOne(TimeSpan.FromSeconds(3.0)))
                    {
                    }

                }
                GC.KeepAlive(addinSignal);
            }
            _fsm.Terminating += NotifyAndKill;
            KeepAliveIfWhiteListed();
        }

        public delegate RpcCallbackResult ProgressCallBack(string progress);

        public bool IsAlive => !_processExited && !_fsm.IsTerminating;

        public string Endpoint { get; }

        public string Name { get; }
        public static void SetActiveSessionId(int changeDescriptionSessionId)
        {
            _sessionId = (uint)changeDescriptionSessionId;
        }

        /// <summary>
        /// Marks the FSM busy first; any exception, including one from Response.FromJson, is logged
        /// and yields null, so callers must handle null.
        /// </summary>
        public Response ForwardRequest(Request request, ProgressCallBack progressCallback, HeartBeatCallBack heartBeat)
        {
            try
            {
                LogUtil.Logger.Trace()?.Invoke("request " + request.Id + " forwarding to $" + Name);
                _fsm.SetBusy();
                // Without a progress callback, each progress report returns the RpcCallbackResult
                // of value 0 to the client.
                var responseString = new RpcClient(Endpoint)
                    .MakeRequest(request.ToJson(), progress => progressCallback?.Invoke(progress) ?? 0, heartBeat);
                var response = Response.FromJson(responseString);
                // An unavailable server marks the host as gone so that IsAlive becomes false.
                if (response.ErrorCode == RpcClient.ServerUnavailable)
                {
                    _processExited = true;
                }
                return response;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Nothing here catches exceptions, so RPC or parsing failures reach the caller and skip
        /// SetBusy.
        /// </summary>
        public void SendEvent(Event ev)
        {
            var request = new Request()
            {
                Contract = "Evritra.Vantage.EventHub",
                Command = "EventRecieved",
                Payload = ev.ToJson()
            };
            var response = new RpcClient(Endpoint)
                .MakeRequest(request.ToJson());
            if (Response.FromJson(response).ErrorCode == RpcClient.ServerUnavailable)
            {
                _processExited = true;
            }
            _fsm.SetBusy();
            LogUtil.Logger.Debug("event sent to " + Name + "\n request:" + request.Payload + " \n response:" + response);
        }

        /// <summary>
        /// Any KeepAliveSettings entry for Name is enough here, whatever its value; construction
        /// requires the value always.
        /// </summary>
        public void KeepAlive()
        {
            var addinKeepAliveMap = VantageConfigService.Instance.CloudConfig.AddinLifecycleSettings?.KeepAliveSettings;
            if (addinKeepAliveMap != null && addinKeepAliveMap.Any() && addinKeepAliveMap.ContainsKey(Name))
                _fsm.KeepAlive();
        }
        public void CancelAlive()
        {
            _fsm.CancelAlive();
            // The FSM changes first, and sending this event also marks the FSM busy.
            SendEvent(new Event() { Name = "CancelAliveEvent" });
        }

        public void SetIdle()
        {
            EmptyWorkingSet(_process.Handle);
            _fsm.SetIdle();
        }

        /// <summary>
        /// Unhooking first keeps later Terminating events from notifying the addin; a failing Kill,
        /// such as on an exited process, is only logged.
        /// </summary>
        public void Dispose()
        {
            _fsm.Terminating -= NotifyAndKill;
            _fsm.Dispose();
            try
            {
                _process?.Kill();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
            _process?.Dispose();
        }

        /// <summary>
        /// The request and the Kill share one try block, so if the request throws, the process is
        /// not killed here.
        /// </summary>
        protected void NotifyAndKill(object sender, EventArgs eventArgs)
        {
            try
            {
                LogUtil.Logger.Trace("Notifying " + Name + " to exit");
                var request = new Request() { Contract = "AddinHost.Terminating" };
                LogUtil.Logger.Debug(new RpcClient(Endpoint).MakeRequest(request.ToJson()));
                LogUtil.Logger.Trace("Killing  " + Name + " AddinHost...");
                _process.Kill();
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Checks the addin's own entry, then default, then falls back to 10; for example, with
        /// only default = 30 every addin gets 30, and a null or empty map gives 10.
        /// </summary>
        private static uint GetAddinIdleTimeout(string name)
        {
            var addinIdleTimeoutMap = VantageConfigService.Instance.CloudConfig.AddinLifecycleSettings?.IdleTimeoutSettings;
            if (addinIdleTimeoutMap != null && addinIdleTimeoutMap.Any())
            {
                if (addinIdleTimeoutMap.ContainsKey(name))
                    return addinIdleTimeoutMap[name];
                if (addinIdleTimeoutMap.ContainsKey("default"))
                    return addinIdleTimeoutMap["default"];
            }
            return 10;
        }

        private void OnProcessOnExited(object o, EventArgs args)
        {
            _processExited = true;    
        }
        
        private void KeepAliveIfWhiteListed()
        {
            var addinKeepAliveMap = VantageConfigService.Instance.CloudConfig.AddinLifecycleSettings?.KeepAliveSettings;
            if (addinKeepAliveMap != null && addinKeepAliveMap.Any() && addinKeepAliveMap.ContainsKey(Name))
            {
                var settingValue = addinKeepAliveMap[Name];
                // Exact, case-sensitive match only.
                if (settingValue == @"always")
                    _fsm.KeepAlive();
            }
        }        
    }
}
