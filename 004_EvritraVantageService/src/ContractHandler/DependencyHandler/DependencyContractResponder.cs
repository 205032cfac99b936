/*
 * Handles the dependency contract, through which a caller checks, installs and updates the
 * service's prerequisites. HandleContract starts the event pump on every request and then
 * dispatches by command name. Status queries read the ImControllerService registration, its
 * running state, the IM driver and the installed service version. "Upgrade" copies
 * "Dependency.tar" from the caller's own folder into the upgrade folder as a randomly named exe,
 * checks its signature, moves the service state machine into an update and runs the copy silently.
 * "Ping" deletes that folder, and CheckUpdate, TriggerInstall and Get-UpdateState go through
 * UpdateManager and ServiceStateMachine.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.Vantage.ImClient;
using Evritra.VantageService.AutoUpdate;
using Evritra.VantageService.ConfigService;
using Evritra.VantageService.EventPump;
using Evritra.VantageService.StateMachine;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.Dependency;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.InternetSettingHelper;
using Evritra.VantageService.Utilities.ProcessUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Microsoft.Win32;
using Vanara.PInvoke;

namespace Evritra.VantageService.ContractHandler.DependencyHandler
{
    public static class DependencyContractResponder
    {
        private const string ImcServiceName = "ImControllerService";
        /// <summary>
        /// Every copied installer goes into this folder; CleanupInstallerFolder deletes the whole
        /// folder, not single files.
        /// </summary>
        private static readonly string InstallerDestFolder = VantageConfigUtil.ServiceConfigRoot + "\\Upgrade";

        private class UpdateState : Serialization<UpdateState> { public string State { get; set; } };

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);

        public static Response HandleContract(string command, string payload, uint requestPid)
        {
            Response response = null;
            // KickOff runs before the switch, so even unknown commands, which return null, start
            // the event pump.
            Evritra.VantageService.EventPump.EventPump.Instance.KickOff();
            switch (command)
            {
                case "Get-ImcStatus":
                    response = GenerateGetImcStatusResponse();
                    break;
                case "Ping":
                    // Ping is also when the upgrade folder is cleared. Errors, such as a folder
                    // that does not exist, are only logged.
                    CleanupInstallerFolder();
                    response = new Response { ErrorCode = 0, Type = ResponseType.Unspecified };
                    break;
                case "Upgrade":
                    response = GenerateUpgradeResponse(requestPid);
                    break;
                case "Is-Ready":
                    // Is-Ready first forces TLS 1.2 and refreshes FilterDataSource, then builds
                    // the readiness answer.
                    TLSHelper.ForceEnableTLS1_2();
                    FilterDataSource.GetInstance().ForceUpdate();
                    response = GenerateIsReadyResponse(payload);
                    break;
                case "CheckUpdate":
                    response = GenerateCheckUpdateResponse();
                    break;
                case "TriggerInstall":
                    response = GenerateTriggerInstallResponse();
                    break;
                case "Get-UpdateState":
                    response = GenerateGetUpdateStateResponse();
                    break;
                default:
                    break;
            }

            return response;
        }
        private static void CleanupInstallerFolder()
        {
            try
            {
                Directory.Delete(InstallerDestFolder, true);
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Warn("not able to cleanup hte installerFolder" + ex.Message);
            }
        }
        private static Response GenerateUpgradeResponse(uint callerPid)
        {
            // The installer is found through the requesting process's executable path. If that
            // path cannot be resolved, or the folder cannot be created, the request is refused
            // with 403.
            string callerFullPath = ProcessHelper.GetProcessFullPath(callerPid);
            if (callerFullPath == null || !SystemSecureFolder.CreateFolder(InstallerDestFolder))
            {
                return new Response
                {
                    ErrorCode = 403,
                    Type = ResponseType.Unspecified,
                    ErrorDesc = "Not Able to CreateSecured Folder"
                };
            }

            string installerSrcPath = new FileInfo(callerFullPath).DirectoryName + "\\Dependency.tar";
            // A fresh GUID name for each request means repeated upgrades never overwrite each
            // other's copies.
            string installerDestPath = string.Format("{0}\\{1}.exe", InstallerDestFolder, Guid.NewGuid());

            FileExtension.StreamingCopy(installerSrcPath, installerDestPath);

            // The signature check runs on the copy in InstallerDestFolder, which is the same file
            // that is launched below.
            if (!CvHelper.IsAssemblyTrusted(installerDestPath, out var certificate, null))
            {
                // A rejected file clears the whole folder, and the 403 reply carries the file's
                // path and the certificate text.
                CleanupInstallerFolder();
                return new Response
                {
                    ErrorCode = 403,
                    Type = ResponseType.Unspecified,
                    ErrorDesc = "File Not Trusted, " + installerDestPath + ", " + certificate,
                };
            }

            // A false from the state machine, such as while an online update is running, returns
            // 300 and leaves the copied installer in place until the next cleanup.
            if (!ServiceStateMachine.Instance.Fire(ServiceStateTrigger.DetectUpdate))
            {
                return new Response
                {
                    ErrorCode = 300,
                    Type = ResponseType.Unspecified,
                    ErrorDesc = "Skip this upgrade because online-update is in session."
                };
            }

            using (var processLauncher = new ProcessLauncher())
            {
                var launchStatus = processLauncher.LaunchProcess(installerDestPath, "/VERYSILENT /NORESTART", false);
                // Waits at most 10,000 ms (10 seconds), and not at all if the launch returned
                // null. NoUpdates is fired after that whether or not the installer has finished.
                launchStatus?.WaitForExit(10000);

                ServiceStateMachine.Instance.Fire(ServiceStateTrigger.NoUpdates);
            }

            // The reply is 0 whenever the launch step is reached, whatever the launch result.
            return new Response { ErrorCode = 0, Type = ResponseType.Unspecified };
        }

        private static Response GenerateIsReadyResponse(string payload)
        {
            var dependencyReadyResponse = new DependencyReadyResponse {IsReady = false, InstalledSvcVersion = string.Empty};
            var imcStatus = GetImcStatus();
            dependencyReadyResponse.InstalledSvcVersion = imcStatus.VantageSvcVersion;
            
            if (!string.IsNullOrEmpty(imcStatus.VantageSvcVersion))
            {
                // Ready needs a non-empty service version, then either an ARM64 machine or both a
                // registered IMC service and a running IM driver; IsImcRunning plays no part.
                // Example: x64 with IMC registered but the driver stopped gives false, while the
                // same on ARM64 gives true.
                dependencyReadyResponse.IsReady = IsArmSystem() || (imcStatus.IsImcInstalled && imcStatus.IsImDriverRunning);
            }
            else
            {
                LogUtil.Logger.Info("Dependency is not ready. imc or vantage service may not installed, or imc is not running.");
            }

            LogUtil.Logger.Info($"Dependency is ready: {dependencyReadyResponse.IsReady}.");
            
            return new Response
            {
                ErrorCode = 0,
                Type = ResponseType.Unspecified,
                Payload = dependencyReadyResponse.ToJson()
            };
        }

        private static Response GenerateGetImcStatusResponse()
        {
            var imcStatus = GetImcStatus();

            return new Response
            {
                ErrorCode = 0,
                Payload = imcStatus.ToJson(),
                Type = ResponseType.Unspecified
            };
        }

        private static Response GenerateCheckUpdateResponse()
        {
            UpdateManager.ActivateManualUpdate();

            return new Response
            {
                ErrorCode = 0,
                Type = ResponseType.Unspecified
            };
        }

        private static Response GenerateTriggerInstallResponse()
        {
            ServiceStateMachine.Instance.Fire(ServiceStateTrigger.Stop);

            return new Response
            {
                ErrorCode = 0,
                Type = ResponseType.Unspecified
            };
        }

        private static Response GenerateGetUpdateStateResponse()
        {
            // Only WaitingMaintain and InUpdateSession are reported by name; every other state is
            // reported as Idle.
            var state = ServiceState.Idle.ToString();
            if (ServiceStateMachine.Instance.State == ServiceState.WaitingMaintain ||
               ServiceStateMachine.Instance.State == ServiceState.InUpdateSession)
            {
                state = ServiceStateMachine.Instance.State.ToString();
            }

            return new Response
            {
                ErrorCode = 0,
                Type = ResponseType.Unspecified,
                Payload = new UpdateState() { State = state }.ToJson()
            };
        }

        private static ImcStatus GetImcStatus()
        {
            // Starts from all-false, so a failure partway through still returns a status.
            var imcStatus = new ImcStatus
            {
                IsImcInstalled = false,
                IsImcRunning = false,
                IsImDriverRunning = false
            };

            try
            {
                // An exception in any step skips the rest, leaving the later flags false and
                // VantageSvcVersion unset.
                imcStatus.IsImcInstalled = IsImcServiceExist();

                imcStatus.IsImDriverRunning = ContractRequestAgent.IsImDriverRunning();

                // The running state is queried only when the service is registered; otherwise it
                // stays false.
                if (imcStatus.IsImcInstalled)
                {
                    imcStatus.IsImcRunning = IsImcServiceRunning();
                }

                imcStatus.VantageSvcVersion = VentageSvcVersionDetector.GetVantageSvcVersion();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info()?.Invoke("Exception while GetImcStatus. Msg: " + e.Message);
            }
            return imcStatus;
        }

        private static bool IsImcServiceExist()
        {
            try
            {
                // The service counts as installed when its key exists under the Services registry
                // branch, opened read-only.
                using (var key =
                    Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Services\\{ImcServiceName}",
                        false))
                {
                    return key != null;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("Exception while IsImcServiceExist. ErrMsg: " + e.Message);
            }

            return false;
        }

        private static bool IsImcServiceRunning()
        {
            try
            {
                using (var sc = new ServiceController {ServiceName = ImcServiceName})
                {
                    // Only Running counts; states such as StartPending or Paused give false. An
                    // exception, for example when the service is missing, also gives false.
                    return sc.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(("Exception while IsImcServiceRunning. Msg: " + e.Message));
            }

            return false;
        }

        private static bool IsArmSystem()
        {
            ushort nativeMachine, processMachine;
            // The return value is ignored. If the call fails, nativeMachine keeps whatever the
            // interop leaves in it. A Windows without the function is taken as not ARM.
            try
            {
                IsWow64Process2(System.Diagnostics.Process.GetCurrentProcess().Handle, out processMachine, out nativeMachine);
            }
            catch (EntryPointNotFoundException e)
            {
                LogUtil.Logger.Info("IsWow64Process2 is not available. Msg: " + e.Message);
                return false;
            }

            // Only the native machine is compared, so an x86 or x64 process emulated on an ARM64
            // machine still reports ARM.
            return nativeMachine == (ushort)Kernel32.IMAGE_FILE_MACHINE.IMAGE_FILE_MACHINE_ARM64;
        }
    }
}
