/*
 * Runs the deferred add-in install while a registry flag says it is still pending.
 * DoPostOobeInstallation reads the flag. Only when it reads exactly "false" does it collect the
 * names of add-ins that run as the user and launch the add-in installer in the user's session with
 * them. It then deletes the flag, so later calls treat the install as completed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.ProcessUtil;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace Evritra.VantageService
{
    public class DoPostOobeInstall
    {
        /// <summary>
        /// The installer executable is expected beside this service's own assembly.
        /// </summary>
        private static readonly string AddinInstallerPath =
            (Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + "Evritra.Vantage.AddinInstaller.exe");
        private const string VantageServiceRegPath = @"HKLM\SOFTWARE\EVRITRA\VantageService";
        private const string IsPreloadCompletedValueName = "IsProloadInstallCompleted";

        public static void DoPostOobeInstallation()
        {
            // A read failure counts as completed, so nothing is installed and the flag stays in
            // place.
            if (!IsPreloadCompleted())
            {
                InstallAfterOobe();
                DeletePreloadValue();
            }
        }

        private static void InstallAfterOobe()
        {
            var addins = SubscriptionManager.GetAllAddins();
            List<string> ddiList = new List<string>();
            foreach (var addin in addins)
            {
                if (addin.RunAs == RunAs.User)
                {
                    // Only user-run add-ins are passed; for example, names A and B give the
                    // arguments "/di A B".
                    ddiList.Add(addin.Name);
                }
            }

            // With no user add-ins the installer is not launched, but the flag is still deleted
            // afterwards.
            if (ddiList.Any())
            {
                using (var procLauncher = new ProcessLauncher())
                {
                    procLauncher.LaunchUserProcess(
                        AddinInstallerPath,
                        "/di " + string.Join(" ", ddiList),
                        null,
                        false,
                        false);
                }
            }
        }

        private static bool IsPreloadCompleted()
        {
            var rh = new RegistryHelper();
            try
            {
                string value = rh.QueryValue(VantageServiceRegPath, IsPreloadCompletedValueName);
                // The comparison is exact and case-sensitive: null, "False" or any other text
                // counts as completed.
                return !"false".Equals(value);
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to get IsProloadInstallCompleted flag. Error: {e.Message}");
                return true;
            }
        }

        private static void DeletePreloadValue()
        {
            var rh = new RegistryHelper();
            try
            {
                rh.DeleteValue(VantageServiceRegPath, IsPreloadCompletedValueName);
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to delete IsProloadInstallCompleted flag. Error: {e.Message}");
            }
        }
    }
}
