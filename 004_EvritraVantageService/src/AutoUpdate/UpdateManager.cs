/*
 * Runs the service's background update cycle. One background thread wakes every eight hours, or
 * sooner when Activate signals it. It skips the cycle when Windows setup is unfinished,
 * impersonation fails, the DisableUpdate registry value is true or CV bypass applies. Otherwise it
 * updates the subscribed addins and then the service through the component updaters, sending
 * progress as UpdateStatus JSON events through the event pump. When anything was updated, it
 * launches InstallerHelper and fires the Maintain trigger; the MaintainState handler sends the
 * Install command over RPC, and the thread then blocks on a WaitExit request until installation
 * ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.AutoUpdate.Updater;
using Evritra.VantageService.Configurations;
using Evritra.VantageService.ConfigService;
using Evritra.VantageService.EventPump;
using Evritra.VantageService.Metrics;
using Evritra.VantageService.StateMachine;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.ProcessUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Windows.Networking.Connectivity;

namespace Evritra.VantageService.AutoUpdate
{
    public class UpdateManager
    {
        private const string InstallerRpcStartUpEventId = "B539B208-FCDC-43CE-AB4E-7D66EC7A932C";
        private const string InstallerEndpoint = "0AFD4806-1684-4413-AF9E-355CCE12611B";
        private const string InstallerRpcContract = "VantageServiceInstall";
        private const string InstallCmdPayload = "";
        /// <summary>
        /// Base package URL handed to every component updater, which appends per-component paths to
        /// it.
        /// </summary>
        private static readonly string CloudLocation = CloudLinks.PackagesLocation;

        /// <summary>
        /// Helper in the running service's own folder; used when only addins changed, so there is
        /// no new installation folder to take it from.
        /// </summary>
        private static readonly string InstallerHelperPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) +
                                                             "\\Evritra.VantageService.InstallerHelper.exe";

        /// <summary>
        /// Launched with "/rm" to uninstall addin folders that are no longer in the subscription.
        /// </summary>
        private static readonly string AddinUninstallerPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) +
                                                              @"\Evritra.Vantage.AddinInstaller.exe";
        /// <summary>
        /// Auto-reset: several Set calls made before the thread waits collapse into one wake-up,
        /// and the event clears itself after releasing one wait.
        /// </summary>
        private readonly AutoResetEvent _updateEvent = new AutoResetEvent(false);

        /// <summary>
        /// The only constructor, so the updater thread starts exactly once, when Instance is
        /// created; as a background thread it does not keep the process alive.
        /// </summary>
        private UpdateManager()
        {
            new Thread(UpdateThread)
            {
                Name = "ServiceUpdaterThread",
                IsBackground = true
            }.Start();
        }
        /// <summary>
        /// Static initialization creates the instance, and so starts the thread, no later than the
        /// first use of Instance, such as the first Activate call.
        /// </summary>
        private static UpdateManager Instance { get; } = new UpdateManager();

        public static void Activate()
        {
            Instance._updateEvent.Set();
        }

        /// <summary>
        /// Runs a user-requested update. It reports Complete at once if the state machine is
        /// already in WaitingMaintain, reports NetworkUnAvailable without internet access, and
        /// otherwise wakes the updater thread.
        /// </summary>
        public static void ActivateManualUpdate()
        {
            if (ServiceStateMachine.Instance.State == ServiceState.WaitingMaintain)
            {
                ReportUpdateStatus(new UpdateStatus
                {
                    Status = "Complete",
                    Progress = 100
                });
            }
            else if (NetworkInformation.GetInternetConnectionProfile()?.GetNetworkConnectivityLevel() != NetworkConnectivityLevel.InternetAccess)
            {
                // A null connection profile yields null, which is not InternetAccess, so having no
                // profile at all also lands here.
                ReportUpdateStatus(new UpdateStatus { Status = "NetworkUnAvailable" });
            }
            else
            {
                UpdateManager.Activate();
            }
        }

        /// <summary>
        /// Hands control to the installer after packages are staged: the Maintain transition raises
        /// MaintainState, which sends Install, and then this call blocks on the WaitExit request.
        /// </summary>
        public void PendingUpdate()
        {
            // Subscribed before firing so the event raised by this very transition reaches the
            // handler; the handler removes itself afterwards.
            ServiceStateMachine.Instance.MaintainState += ExecuteSrvsInstallCommand;
            ServiceStateMachine.Instance.Fire(ServiceStateTrigger.Maintain);
            WaitTilInstallFinish();
        }

        /// <summary>
        /// Only a registry value that parses as a bool counts; a missing or unparsable value, or
        /// any exception while reading it, means updates stay enabled.
        /// </summary>
        private static bool IsAutoUpdateDisabled()
        {
            try
            {
                if (bool.TryParse(DeviceInformation.Device.Registry.QueryValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritra\VantageService", "DisableUpdate", true), out bool disable))
                {
                    return disable;
                }
            }
            catch
            {
                // ignored
            }
            return false;
        }

        /// <summary>
        /// Returns the folder the new service build was extracted to, or null when there is no
        /// service entry, no newer version or a failed update; callers treat null as "service
        /// unchanged".
        /// </summary>
        private static string TryUpdateService(UpdateComponent serviceUpdateInfo)
        {
            EventPump.EventPump.Instance.GainExecutionPermission();

            if (serviceUpdateInfo == null)
            {
                return null;
            }

            var srsUpdater = new Updater.ServiceComponentUpdater(serviceUpdateInfo, CloudLocation);
            if (!srsUpdater.NeedUpdate())
            {
                return null;
            }

            if (!srsUpdater.DoUpdate(out var installationPath))
            {
                LogUtil.Logger.Warn($"ServiceUpdate-{ComponentUpdaterBase.Uuid}:Failed to Update Service");
                return null;
            }

            return installationPath;
        }
     
        /// <summary>
        /// Returns true if at least one addin was updated. Every addin, whether skipped, failed or
        /// updated, still advances the progress counter.
        /// </summary>
        private static bool TryUpdateAddins(AddinManifest[] addins)
        {
            var ret = false;
            if (addins == null)
            {
                return false;
            }

            var addinIndex = 1;
            // Example: 3 addins give totalAddinCount 4, so the addins report 25, 50 and 75
            // (integer division), and the service step later reports 100.
            var totalAddinCount = addins.Length + 1; // plus 1 for service itself

            foreach (var addin in addins)
            {
                EventPump.EventPump.Instance.GainExecutionPermission();
                var addinUpdater = new Updater.AddinComponentUpdater(addin, CloudLocation);
                if (!addinUpdater.NeedUpdate())
                {
                    LogUtil.Logger.Warn($"ServiceUpdate-{ComponentUpdaterBase.Uuid}:No need update " + addinUpdater.Name);
                    ReportUpdateStatus(new UpdateStatus
                    {
                        Status = "InProgress",
                        UpdateComponent = addin.Name,
                        Progress = 100 * addinIndex++ / totalAddinCount
                    });
                    // An addin that needs no update still reports progress, so the bar keeps
                    // moving.
                    continue;
                }

                LogUtil.Logger.Trace("Updating " + addinUpdater.Name + "...");
                if (!addinUpdater.DoUpdate(out var installationPath))
                {
                    LogUtil.Logger.Warn($"ServiceUpdate-{ComponentUpdaterBase.Uuid}:Failed to update component " + addinUpdater.Name);
                    ReportUpdateStatus(new UpdateStatus
                    {
                        Status = "InProgress",
                        UpdateComponent = addin.Name,
                        Progress = 100 * addinIndex++ / totalAddinCount
                    });
                    // A failed addin is logged and skipped; it does not stop the remaining addins
                    // or set ret.
                    continue;
                }

                ReportUpdateStatus(new UpdateStatus
                {
                    Status = "InProgress",
                    UpdateComponent = addin.Name,
                    Progress = 100 * addinIndex++ / totalAddinCount
                });
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Runs in the background and is not awaited; failures are only logged.
        /// </summary>
        private static void RemoveFilteredAddins(string[] applicableAddins)
        {
            Task.Run(() =>
                  {
                      try
                      {
                          var addinCollection = new DirectoryInfo(VantageConfigUtil.AddinRootFolder);

                          if (!addinCollection.Exists)
                          {
                              return;
                          }

                          // Compares folder names case-insensitively, so a folder "foo" is kept
                          // when the list holds "Foo".
                          var nonApplicableAddins = addinCollection.GetDirectories()
                              .Select(it => it.Name)
                              .Where(it => !applicableAddins.Any(p => p.Equals(it, StringComparison.InvariantCultureIgnoreCase))).ToArray();
                          if (nonApplicableAddins.Any())
                          {
                              EventPump.EventPump.Instance.GainExecutionPermission();
                              using (var launcher = new ProcessLauncher())
                              {
                                  // All stale folder names go to one uninstaller call, separated
                                  // by spaces.
                                  launcher.LaunchUserProcess(AddinUninstallerPath, "/rm " + string.Join(" ", nonApplicableAddins), null, false, true);
                              }
                          }
                      }
                      catch (Exception ex)
                      {
                          LogUtil.Logger.Warn(ex.Message);
                      }
                  });
        }

        /// <summary>
        /// Returns null when no helper is running, so callers can use ?. safely.
        /// </summary>
        private static Process GetInstallerHelperProc()
        {
            return Process.GetProcessesByName("Evritra.VantageService.InstallerHelper").FirstOrDefault();
        }

        /// <summary>
        /// Drops the status silently while the event pump cannot fire events.
        /// </summary>
        private static void ReportUpdateStatus(UpdateStatus status)
        {
            if (EventPump.EventPump.Instance.CanFireEvent)
            {
                EventPump.EventPump.Instance.FireEvent(new Utilities.EventHub.EventArgs.Event
                {
                    Name = "VantageService.UpdateStatusEvent",
                    EventArgs = status.ToJson()
                });
            }
        }

        /// <summary>
        /// Never returns; each exception is logged and the loop starts the next cycle.
        /// </summary>
        private void UpdateThread()
        {
            while (true)
            {
                try
                {
                    EventPump.EventPump.Instance.GainExecutionPermission();
                    MetricsAgent.CheckAndLogAutoUpdateFinish();
                    // Blocks while a helper from an earlier cycle still runs, so a new cycle
                    // cannot overlap an installation in progress.
                    GetInstallerHelperProc()?.WaitForExit();

                    // The return value is ignored: both an Activate signal and the eight-hour
                    // timeout lead to an update attempt.
                    _updateEvent.WaitOne(TimeSpan.FromHours(8));
                    using (var helper = new ImpersonateHelper())
                    {
                        // True when the OOBEComplete call itself fails or reports setup as not
                        // finished.
                        var bypassFirstRunCheck = !NativeMethods.OOBEComplete(out var isOobeComplete) || !isOobeComplete;
                        var bypassDisableUpdateCheck = IsAutoUpdateDisabled();
                        var bypassCvCheck = !helper.SuccefullyImpersonated;
                        var bypassCv = CvHelper.ShouldBypassCv();

                        // Any single condition is enough to skip this cycle and wait again.
                        if (bypassCvCheck || bypassFirstRunCheck || bypassDisableUpdateCheck || bypassCv)
                        {
                            continue;
                        }
                    }
                    // Runs after the impersonation helper has been disposed.
                    TryUpdateComponents();
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error(ex.Message);
                }
            }
        }

        /// <summary>
        /// Proceeds only if the state machine accepts DetectUpdate. All exceptions are caught here,
        /// so the update thread never sees them.
        /// </summary>
        private void TryUpdateComponents()
        {
            try
            {
                if (ServiceStateMachine.Instance.Fire(ServiceStateTrigger.DetectUpdate))
                {
                    // Fires NoUpdates when the block is left by any path: early return, exception,
                    // or after PendingUpdate has returned.
                    using (new DisposeAction(() => { ServiceStateMachine.Instance.Fire(ServiceStateTrigger.NoUpdates); }))
                    {
                        var subscriptions = VantageConfigService.Instance.Subscription;
                        // A new Uuid for each run tags every log line of this run's updaters.
                        ComponentUpdaterBase.UpdateUuid();
                        LogUtil.Logger.Info($"ServiceUpdateStart-{ComponentUpdaterBase.Uuid}");
                        // Addins are handled before the service, so their progress comes first and
                        // the service step closes at 100.
                        var addinSuccess = TryUpdateAddins(subscriptions.Addins);
                        var installationPath = TryUpdateService(subscriptions.Service);
                        ReportUpdateStatus(new UpdateStatus
                        {
                            Status = "InProgress",
                            UpdateComponent = subscriptions.Service?.Name,
                            Progress = 100
                        });
                        // Neither any addin nor the service changed, so installation is skipped;
                        // only the cleanup of unsubscribed addin folders runs.
                        if (!addinSuccess && installationPath == null)
                        {
                            ReportUpdateStatus(new UpdateStatus { Status = "Uptodate", Progress = 100 });
                            RemoveFilteredAddins(SubscriptionManager.GetAllAddins().Select(o => o.Name).ToArray());
                            return;
                        }

                        ReportUpdateStatus(new UpdateStatus { Status = "Complete", Progress = 100 });
                        MetricsAgent.LogAutoUpdateStartEvent();

                        // If the helper fails its trust check or does not signal readiness within
                        // 30 seconds, the Maintain transition is never fired.
                        if (StartInstallerHelper(installationPath))
                        {
                            PendingUpdate();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CheckForNewVersion:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only after the helper signals the named startup event. A null or empty
        /// location means only addins changed, so the local helper just waits for commands;
        /// otherwise the helper from the new folder is told to install from it.
        /// </summary>
        private bool StartInstallerHelper(string installationLocation)
        {
            var installerHelperPath = string.IsNullOrEmpty(installationLocation) ? InstallerHelperPath : $"{installationLocation}\\Evritra.VantageService.InstallerHelper.exe";
            if (!CvHelper.IsAssemblyTrusted(installerHelperPath, out var message))
            {
                LogUtil.Logger.Warn(message);
                return false;
            }

            var arguments = string.IsNullOrEmpty(installationLocation) ? "InstParam:WaitCommand" : $"/Install InstFolder:\"{installationLocation}\" InstParam:\"WaitCommand\"";

            bool result;
            try
            {
                // The named event is created or opened before the launch, so a signal sent by a
                // quickly starting helper is not missed.
                using (var waitForInstallerReadyEvent = new EventWaitHandle(false, EventResetMode.AutoReset, InstallerRpcStartUpEventId, out result))
                {
                    using (var launch = new ProcessLauncher())
                    {
                        if (launch.LaunchProcess(installerHelperPath, arguments, false) != null)
                        {
                            // Waits at most 30 seconds; on timeout the launched helper is left
                            // running and false is returned.
                            if (waitForInstallerReadyEvent.WaitOne(TimeSpan.FromSeconds(30)))
                            {
                                LogUtil.Logger.Info($"ServiceUpdate-{ComponentUpdaterBase.Uuid}:InstallerHelper start sucess");
                                LogUtil.Logger.Trace("Installer for updating is ready to receive command.");
                                return true;
                            }
                            LogUtil.Logger.Trace("Installer for updating is NOT ready to receive command.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"ServiceUpdate-{ComponentUpdaterBase.Uuid}:exception when starting InstallerHelper, {ex.Message}");
            }


            return false;
        }

        /// <summary>
        /// The WaitExit request returns when the helper answers, which holds the update thread
        /// until installation ends.
        /// </summary>
        private void WaitTilInstallFinish()
        {
            EventPump.EventPump.Instance.GainExecutionPermission();

            MakeRequestToInstallerHelper("WaitExit", string.Empty);
        }

        /// <summary>
        /// MaintainState handler: sends Install and unsubscribes itself in finally, so repeated
        /// cycles do not stack handlers and an RPC failure cannot leave it attached.
        /// </summary>
        private void ExecuteSrvsInstallCommand(object sender, object e)
        {
            try
            {
                MakeRequestToInstallerHelper("Install", InstallCmdPayload);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
            finally
            {
                ServiceStateMachine.Instance.MaintainState -= ExecuteSrvsInstallCommand;
            }
        }

        /// <summary>
        /// Sends one JSON request to the helper's RPC endpoint. A response counts as success only
        /// if it parses and has ErrorCode 0; an unparsable response is logged as a failure and does
        /// not throw.
        /// </summary>
        private void MakeRequestToInstallerHelper(string command, string payload)
        {
            var client = new Vantage.RpcClient(InstallerEndpoint);
            var request = new Request { Contract = InstallerRpcContract, Command = command, Payload = payload };
            var result = client.MakeRequest(request.ToJson(), null, null);
            if (Response.FromJson(result)?.ErrorCode == 0)
            {
                LogUtil.Logger.Info("Request for executing update has been sent:" + result);
            }
            else
            {
                LogUtil.Logger.Error("Connect to installer RPC server failed:" + result);
            }
        }

        /// <summary>
        /// Serialized to JSON as the payload of the update status event; Progress is a percentage
        /// from 0 to 100.
        /// </summary>
        private class UpdateStatus : Serialization<UpdateStatus>
        {
            public string Status { get; set; }

            public string UpdateComponent { get; set; }

            public int Progress { get; set; }
        }

        /// <summary>
        /// OOBEComplete returns false when the call fails; only then is isOobeComplete left
        /// unconsidered.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("Kernel32.dll")]
            public static extern bool OOBEComplete(out bool isOobeComplete);
        }
    }
}
