/*
 * Hosts the service lifecycle. The constructor prepares process-wide settings, the registry ACL,
 * the UWP connect handler and an unstarted OOBE monitor thread. Start claims the RPC endpoint with
 * RequestMade as its handler, then blocks until a logged-on signal arrives from a completed OOBE
 * check, the monitor thread or a UWP connection. Only after that does it validate addins, start
 * the event pump and release requests that were waiting for initialisation. RequestMade admits or
 * refuses each call according to the state machine and counts the calls it admits. Stop winds
 * components down, stops the RPC server and finally kills its own process.
 */
namespace Evritra.VantageService
{
    using System;
    using System.Diagnostics;
    using System.Net;
    using System.Runtime.ExceptionServices;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;

    using Evritra.Vantage;
    using Evritra.Vantage.Utilities.CVHelper;
    using Evritra.VantageService.Addin;
    using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis;
    using Evritra.VantageService.EventPump;
    using Evritra.VantageService.LocalSettings;
    using Evritra.VantageService.Metrics;
    using Evritra.VantageService.StateMachine;
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.DeviceInformation;
    using Evritra.VantageService.Utilities.Impersonate;

    using Microsoft.Win32;

    public class VantageService
    {
        /// <summary>
        /// Fixed replies that RequestMade returns without dispatching: shutting down, maintaining,
        /// or untrusted caller.
        /// </summary>
        private const string ServiceShuttingResponse = "{\"type\":0,\"percentage\":0,\"errorcode\":403,\"errordesc\":\"Service is Shuttingdown\"}";
        private const string ServiceMaintainResponse = "{\"type\":0,\"percentage\":0,\"errorcode\":403,\"errordesc\":\"Service is Maintain, please wait for a while\"}";
        private const string DenyResponse = "{\"type\":0,\"percentage\":0,\"errorcode\":403,\"errordesc\":\"Service do not trust the connecting Client\"}";

        /// <summary>
        /// Wait blocks on this event until Stop sets it.
        /// </summary>
        private readonly ManualResetEventSlim _waitExitEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Passed to every MessageDispatcher and set by Stop before the RPC server is stopped.
        /// </summary>
        private readonly ManualResetEventSlim _rpcCancelEvent = new ManualResetEventSlim(false);

        // this event will get triggered when one of the following event happened
        // 1. Oobe process unblocked and user can start using vantage (setupUtility quit)
        // 2. user upgrade addins using vantage client application (once they launched app, that means oobe set completed)
        private readonly ManualResetEventSlim _serviceInitFinishEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Start blocks on this event until it is set by UserLoggedOn once OOBE is complete, by the
        /// OOBE monitor thread, or by a UWP client connection.
        /// </summary>
        private readonly ManualResetEventSlim _userLoggedOnEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Created in the constructor but started only by UserLoggedOn, when OOBE is not yet
        /// complete.
        /// </summary>
        private readonly Thread _oobeCompleteMonitor;

        private RpcServer _rpcServerCtrl;
        private HypothesisManager _hypothesis;
        private ServiceStateMachine _stateMachine;

        /// <summary>
        /// Any exception here is only logged, and the steps after the failing one are skipped.
        /// </summary>
        public VantageService()
        {
            try
            {
                AppDomain.CurrentDomain.UnhandledException += this.CurrentDomain_UnhandledException;

                ServiceRunningSignal.CreateSignal();

                // change default security protocol to TLS 1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // create config folder
                FileSystemUtil.SystemSecureFolder.CreateFolder(VantageConfigUtil.ServiceConfigRoot);

                this.EnsureRegistryPermission();

                UwpClientHelper.NewUwpClientConnected += this.NewUwpConnected;

                this._oobeCompleteMonitor = new Thread(this.MonitorOobeCompleteThread) { Name = "MonitorOOBECompleteThread", IsBackground = true };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        public bool Start(string endpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D")
        {
            // Reset first, so requests that arrive during this start wait in RequestMade until
            // initialisation finishes.
            this._serviceInitFinishEvent.Reset();
            this._waitExitEvent.Reset();

            // kill other EvritraVantageService process
            KillProcess("EvritraVantageService");
            KillProcess("Evritra.VantageService.Console");

            // start local rpc service
            this._rpcServerCtrl = new RpcServer(endpoint);
            this._stateMachine = ServiceStateMachine.Instance;
            // RequestMade handles every incoming request. If the server cannot start, the process
            // exits with code -99.
            if (!this._rpcServerCtrl.Start(this.RequestMade))
            {
                LogUtil.Logger.Error("not able to start RPC server, endpoint might be occupied by another process");
                Environment.Exit(-99);
            }

            // If some UWP client has not exited, the machine leaves Init for Busy right away.
            if (!UwpClientHelper.AllClientsExited())
            {
                this._stateMachine.Fire(ServiceStateTrigger.HandleRequest);
            }

            var dtags = Device.Tag.DeviceTags;
            HttpHelper.SetOutboundRule(dtags == null || !dtags.ContainsKey("System.Profile.CTA"));
            var userLoggedOn = false;
            // The result of the impersonation attempt is also passed to EventRegister as the
            // logged-on flag.
            using (var imperDesk = new ImpersonateHelper())
            {
                if (imperDesk.SuccefullyImpersonated)
                {
                    userLoggedOn = true;
                    
                    this.UserLoggedOn();
                }
            }

            AddinHostValidator.ValidateAndLockAddinHosts();

            this._hypothesis = new HypothesisManager();

            // we will continue unless user is logged in or OOBE setup completely
            this._userLoggedOnEvent.Wait();

            // Reached only after the logged-on event is set, so addin validation, the event pump
            // and the release of waiting requests all follow that signal.
            Subscription.SubscriptionManager.ValidateAllAddins();

            InitializeEventPump();

            // Releases every RequestMade call that is blocked on the init event.
            this._serviceInitFinishEvent.Set();

            EventRegister.RegisterEvents(userLoggedOn);

            DoPostOobeInstall.DoPostOobeInstallation();

            return true;
        }

        public void Wait()
        {
            this._waitExitEvent.Wait();
        }

        public bool Stop()
        {
            try
            {
                // While the machine is still in Init, the Stop trigger, the event pump, the
                // hypothesis manager and the settings database are left untouched.
                if (this._stateMachine.State != ServiceState.Init)
                {
                    // From Idle or Busy this leads to Stopping, and from WaitingMaintain to
                    // Maintaining. In InUpdateSession, Stop is not permitted and Fire returns
                    // false.
                    this._stateMachine.Fire(ServiceStateTrigger.Stop);
                    EventPump.EventPump.Instance.Stop();
                    this._hypothesis?.Dispose();

                    LocalSettingsDb.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }

            this._rpcCancelEvent.Set();
            // The server stop is given at most 3 seconds; Stop continues either way.
            Task.Run(() => this._rpcServerCtrl.Stop()).Wait(TimeSpan.FromSeconds(3));

            // Lets Wait return.
            this._waitExitEvent.Set();

            AddinValidator.ReleaseAllFileStream();
            AddinHostValidator.ReleaseAllAddinHosts();

            // Kill host process
            Task.Run(() =>
                         {
                             // The delay lets Stop return true to its caller before the process is
                             // killed.
                             Thread.Sleep(300);
                             Process.GetCurrentProcess().Kill();
                         });

            return true;
        }

        /// <summary>
        /// Returns true only when this call itself sets the event after OOBE reports complete. It
        /// returns false if the event was already set, or if OOBEComplete fails or reports
        /// incomplete; in that last case the monitor thread is started unless it is running. A
        /// thread that has already run to its end cannot be started again, and the resulting
        /// exception is only logged.
        /// </summary>
        public bool UserLoggedOn()
        {
            LogUtil.Logger.Trace("UserLogon happened.");

            // OOBE heading to end, not sure it's been finished
            var oobeSucceeded = NativeMethods.OOBEComplete(out var isOobeComplete);

            if (oobeSucceeded && isOobeComplete)
            {
                LogUtil.Logger.Trace("OOBE Completed! firing UserLogonEvent.");
                if (!this._userLoggedOnEvent.IsSet)
                {
                    this._userLoggedOnEvent.Set();
                    return true;
                }
            }
            else
            {
                try
                {
                    if (!this._oobeCompleteMonitor.IsAlive)
                    {
                        LogUtil.Logger.Trace("OOBE not completed! starting monitoring thread.");
                        this._oobeCompleteMonitor.Start();
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn(ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Skips the current process and gives each other match 3 seconds to exit, logging a
        /// timeout. An exception ends the loop, leaving later matches running, and is only logged.
        /// </summary>
        private static void KillProcess(string processName)
        {
            try
            {
                var currentProcessId = Process.GetCurrentProcess().Id;

                Process[] processList = Process.GetProcessesByName(processName);
                foreach (var process in processList)
                {
                    if (process.Id != currentProcessId)
                    {
                        process.Kill();

                        // Wait till the process exits
                        if (!process.WaitForExit(3000))
                        {
                            LogUtil.Logger.Info("Kill process " + processName + " timeout");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Exception while KillProcess. ErrMsg: " + ex.Message);
            }
        }

        private static void InitializeEventPump()
        {
            EventPump.EventPump.Instance.TimedKickOff();
            EventPump.EventPump.Instance.Start();
        }

        private void NewUwpConnected(object sender, EventArgs e)
        {
            LogUtil.Logger.Info("UWP connected!");
            this._userLoggedOnEvent.Set();
        }

        /// <summary>
        /// Polls OOBEComplete every 3 seconds. It ends after the first call that succeeds and
        /// reports completion, setting the logged-on event if it is not set yet.
        /// </summary>
        private void MonitorOobeCompleteThread()
        {
            while (true)
            {
                try
                {
                    if (NativeMethods.OOBEComplete(out var isOobeComplete) && isOobeComplete)
                    {
                        LogUtil.Logger.Trace("OOBE Completed! firing UserLogonEvent.");
                        if (!this._userLoggedOnEvent.IsSet)
                        {
                            this._userLoggedOnEvent.Set();
                        }

                        break;
                    }

                    Thread.Sleep(3000);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error(ex.Message);
                }
            }
        }

        /// <summary>
        /// Only records the exception in metrics and the log. It does not keep the process from
        /// terminating.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MetricsAgent.LogUnhandledException(e);
            LogUtil.Logger.Warn("UnhandledException: " + (e.ExceptionObject as Exception)?.Message);
        }

        /// <summary>
        /// Returns true with a fixed response while Maintaining or Stopping, or for an untrusted
        /// caller in any other state. Otherwise the request is counted and its PID recorded as a
        /// connected client, then it waits for Start to finish initialising before the dispatcher
        /// builds the response. The state is read once, so a transition after that read does not
        /// turn the request away.
        /// </summary>
        private bool RequestMade(string request, out string response, uint clientPid)
        {
            var serviceState = this._stateMachine.State;

            switch (serviceState)
            {
                case ServiceState.Init:
                case ServiceState.Idle:
                case ServiceState.Busy:
                case ServiceState.InUpdateSession:
                case ServiceState.WaitingMaintain:
                    if (!ProcTrustedStatusHelper.IsTrusted(clientPid))
                    {
                        response = DenyResponse;
                        return true;
                    }

                    break;

                case ServiceState.Maintaining:
                    response = ServiceMaintainResponse;
                    return true;

                case ServiceState.Stopping:
                    response = ServiceShuttingResponse;
                    return true;

                default:
                    // Reached only for a value outside the seven handled states.
                    throw new ArgumentOutOfRangeException();
            }

            // Constructing the counter fires HandleRequest. Disposing it after the dispatch, even
            // when an exception is thrown, fires Idle if this was the last request and all clients
            // have exited.
            using (new RpcRequestCounter())
            {
                UwpClientHelper.AddConnectedClient(clientPid);

                // we want new request waiting until we fully inited
                // commands that from new uwp clients that was sent while service starting.
                this._serviceInitFinishEvent.Wait();

                using (var dispatcher = new MessageDispatcher(this._rpcCancelEvent, clientPid))
                {
                    return dispatcher.RequestMade(request, out response);
                }
            }
        }

        /// <summary>
        /// In the 32-bit registry view, adds an Allow rule giving built-in Users ExecuteKey access,
        /// inherited by subkeys, to the VantageService key. The same security descriptor is then
        /// applied to its FileLogger subkey. A missing key or subkey is skipped, and failures are
        /// only logged.
        /// </summary>
        private void EnsureRegistryPermission()
        {
            try
            {
                using (var localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (var vantageServiceKey = localMachineKey.OpenSubKey("SOFTWARE\\EVRITRA\\VantageService", true))
                    {
                        if (vantageServiceKey != null)
                        {
                            var rs = vantageServiceKey.GetAccessControl();
                            var rule = new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), RegistryRights.ExecuteKey, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow);
                            rs.AddAccessRule(rule);

                            vantageServiceKey.SetAccessControl(rs);

                            using (var loggerKey = vantageServiceKey.OpenSubKey("FileLogger", true))
                            {
                                loggerKey?.SetAccessControl(rs);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        private static class NativeMethods
        {
            /// <summary>
            /// The return value says whether the call succeeded; the out flag says whether OOBE has
            /// finished.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
            public static extern bool OOBEComplete(out bool isOobeComplete);
        }
    }
}
