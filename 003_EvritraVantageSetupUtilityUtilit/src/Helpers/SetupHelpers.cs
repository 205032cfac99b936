using System;
using System.Diagnostics;
using System.Linq;
using Windows.Management.Deployment;

namespace Evritra.Vantage.SetupUtility.Helpers
{
    public static class UwpHelper
    {
        /// <summary>
        /// The app's install folder; null when it is not installed.
        /// </summary>
        public static string GetVantageInstalledFolder(string packageFamilyName)
        {
            return new PackageManager().FindPackages(packageFamilyName).FirstOrDefault()?.InstalledLocation.Path;
        }
    }

    /// <summary>
    /// Writes each install step and failure into the setup's log.
    /// </summary>
    public static class ProgressReportHelper
    {
        public static void ReportProgress(string stepName, int percent)
        {
            LogUtil.Logger.Info($"Setup step {stepName}: {percent}%");
        }

        public static void ReportException(Exception exception)
        {
            LogUtil.Logger.Error("Setup failed: " + exception);
        }
    }

    public static class VantageInstallProcessHelper
    {
        /// <summary>
        /// The service's processes and its helpers' by the names the suite gives them; each add-in
        /// host copy is named EvritraVantage-(name).
        /// </summary>
        private static readonly string[] ProcessNames =
        {
            "EvritraVantageService", "Evritra.VantageService.Console", "Evritra.VantageService.InstallerHelper",
            "Evritra.Vantage.AddinInstaller", "Evritra.Vantage.AddinHost", "Evritra.Vantage.AddinHost.Amd64",
            "Evritra.Vantage.AddinHost.x86", "ScheduleEventAction"
        };

        /// <summary>
        /// Ends each such process; one that cannot be ended is logged and the rest go on.
        /// </summary>
        public static void TryKillAllVantageProcesses()
        {
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    if (ProcessNames.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase)
                        || process.ProcessName.StartsWith("EvritraVantage-(", StringComparison.OrdinalIgnoreCase))
                    {
                        process.Kill();
                        process.WaitForExit(3000);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn($"Failed to end {process.ProcessName}({process.Id}). {ex.Message}");
                }
                finally
                {
                    process.Dispose();
                }
            }
        }
    }
}
