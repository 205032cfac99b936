/*
 * Runs one install of the Vantage service. It creates a protected temporary folder, waits its turn
 * on a machine-wide mutex, and offers a reboot if an earlier install left deletions pending. It
 * then extracts the service and add-in packages from the Vantage app folder and runs the service's
 * installer helper. SetPfn must be called before Install, because the app folder is looked up from
 * that static value. Service extraction writes _svcInstallPath, which RunInstallerHelper then
 * reads, so those two steps must keep their order.
 */
using System;
using System.Threading;
using System.Windows;
using Evritra.Vantage.ServiceSetup.Setup.Addin;
using Evritra.Vantage.ServiceSetup.Setup.SetupUtil;
using Evritra.Vantage.ServiceSetup.Setup.VanSvc;
using Evritra.Vantage.SetupUtility.Helpers;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Environment = System.Environment;

namespace Evritra.Vantage.ServiceSetup.Setup
{
    public class Setup
    {
        public Action<int, string> ProgressCallback;
        /// <summary>
        /// This field is static, so a root folder passed to any constructor also replaces it for
        /// every later Setup.
        /// </summary>
        private static string _vantageServiceInstallFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        /// <summary>
        /// Under the SYSTEM account the folder goes in the application's own directory, and
        /// otherwise in the temp path. The GUID suffix gives each instance its own folder.
        /// </summary>
        private readonly string _tmpFolder = string.Format(@"{0}\VANTAGESETUP.{1}",
            ImpersonateHelper.IsSystem() ? AppDomain.CurrentDomain.BaseDirectory : DirectoryUtil.GetTempPath(), Guid.NewGuid());
        private string _svcInstallPath = @"."; // Default to current directory.
        private static Mutex _mutex;
        private readonly ISetupUtil _setupUtil;
        private static string _pfn;

        public Setup(string svcInstallRootFolder = null, ISetupUtil setupUtil = null, string tmpFolder = null)
        {
            _vantageServiceInstallFolder = svcInstallRootFolder ?? _vantageServiceInstallFolder;
            // A supplied ISetupUtil takes over both process start and secure folder creation, so
            // both can be swapped out.
            _setupUtil = setupUtil ?? new SetupUtil.SetupUtil();
            _tmpFolder = tmpFolder ?? _tmpFolder;
        }

        /// <summary>
        /// Set PFN we're installing. 
        /// </summary>
        public static void SetPfn(string pfn)
        {
            _pfn = pfn;
        }

        public bool Install()
        {
            _setupUtil.CreateSecurityFolder(_tmpFolder);
            EnsureQueuedSingleton();
            var vantageServicePfnFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Evritra\VantageService";
            if (RebootHelper.NeedRebootDelete(VantageConfigUtil.ServiceConfigRoot) ||
                RebootHelper.NeedRebootDelete(vantageServicePfnFolder))
            {
                if (MessageBox.Show(StringLoader.GetString("PreviousInstallNotCompleted"),
                    StringLoader.GetString("MainWindow-Title"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                {
                    RebootHelper.RebootSystem();
                }
                // After the prompt the process exits with -1 and installs nothing, whatever the
                // answer.
                Environment.Exit(-1);
            }

            ProgressReport.ReportProgress(ProgressReport.GetVantageInstalledFolder, ProgressCallback);
            var vantageServicePath = UwpHelper.GetVantageInstalledFolder(_pfn) + @"\VantageService";
            
            RebootHelper.CancelRebootDeleteForVantageService();

            ProgressReport.ReportProgress(ProgressReport.ExtractServiceCab, ProgressCallback);
            VanSvc.SvcSetup.ExtractServiceCab(vantageServicePath ?? "", _tmpFolder, _vantageServiceInstallFolder, _setupUtil,
                ref _svcInstallPath);

            ProgressReport.ReportProgress(ProgressReport.ExtractAddinCab, ProgressCallback);
            AddinSetup.ExtractAddinCab(vantageServicePath ?? "", _tmpFolder);

            ProgressReport.ReportProgress(ProgressReport.RunInstallerHelper, ProgressCallback);
            RunInstallerHelper();

            ProgressReport.ReportProgress(ProgressReport.DeleteTmpAndDone, ProgressCallback);
            DirectoryUtil.TryDeleteDirectory(_tmpFolder, null);

            // The next queued installer may go on, even while this process keeps running.
            _mutex.ReleaseMutex();
            return true;
        }

        public bool RunInstallerHelper()
        {
            // With _tmpFolder C:\T and _svcInstallPath C:\S the arguments read /Install
            // TmpFolder:"C:\T" InstFolder:"C:\S" InstParam: and the last parameter is left empty.
            var args = string.Format(@"/Install TmpFolder:""{0}"" InstFolder:""{1}"" InstParam: ", _tmpFolder, _svcInstallPath);
            var info = new System.Diagnostics.ProcessStartInfo
            {
                FileName = _svcInstallPath + @"\Evritra.VantageService.InstallerHelper.exe",
                Arguments = args,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                UseShellExecute = false,
            };
            var process = new System.Diagnostics.Process
            {
                StartInfo = info,
                EnableRaisingEvents = true
            };
            // With the default SetupUtil this blocks until the helper exits, and returns true only
            // for exit code 0.
            return _setupUtil.StartProcess(process);
        }

        /// <summary>
        /// Ensure only 1 installer can setup at any given time
        /// Queue up
        /// </summary>
        private static void EnsureQueuedSingleton()
        {
            // Global\ makes the name visible across sessions. It is created unowned, so only the
            // WaitOne below takes it, once, and Install releases it once.
            _mutex = new Mutex(false, "Global\\{EBEDC230-AE67-4092-A00F-B30E7E87A8A7}");
            // WaitOne has no timeout, so each pass blocks until the mutex is free. Any exception
            // other than an abandoned mutex is logged and reported, and the wait is tried again.
            while (true)
            {
                try
                {
                    GC.KeepAlive(_mutex);
                    // If the previous holder exited without releasing, WaitOne throws
                    // AbandonedMutexException but still grants ownership, so the loop ends there.
                    if (_mutex.WaitOne()) break;
                }
                catch (Exception ex)
                {
                    Logger.Info(ex.Message);
                    ProgressReport.ReportException(ex);
                    if (ex is AbandonedMutexException) break;
                }
            }
        }
    }
}
