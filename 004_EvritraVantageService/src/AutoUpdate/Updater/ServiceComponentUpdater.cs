/*
 * Decides whether the installed service should be replaced and, if so, prepares the new build.
 * NeedUpdate compares the version offered in the UpdateComponent with the installed one and
 * removes old installers. DownloadPackages then fetches the package into the update temp folder.
 * ExtractPackages unpacks it into a folder for that version under the service installation path.
 * The constructor derives the download URL and the local save path once, from the component's File
 * name, so every step works on the same file. The ComponentUpdaterBase members used here
 * (UpdateTempFolder, Uuid, ExtractCab, CopyDirectory) supply the shared folders and helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace Evritra.VantageService.AutoUpdate.Updater
{
    internal class ServiceComponentUpdater : ComponentUpdaterBase
    {
        private readonly UpdateComponent _updateComponentInfo;

        private readonly string _svcInstallerUrl;
        private readonly string _svcInstallerSavePath;
        private readonly string _svcInstallerHash;

        /// <summary>
        /// Matches installer names that hold four "number." groups somewhere before an exe or cab
        /// ending. Callers use IgnoreCase. For example, "x1.2.3.4.cab" matches, while "setup.cab"
        /// does not.
        /// </summary>
        private const string ServiceInstallerNameRegex = ".+(\\d+\\.){4}.*((exe)|(cab))";
        
        private static readonly string ServiceInstallationPath = 
            string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), 
                "\\Evritra\\VantageService\\");

        public ServiceComponentUpdater(UpdateComponent updateComponentInfo, string packagesUrlBase)
        {
            _updateComponentInfo = updateComponentInfo;

            // The File name is used both for the URL under "/svc/" and for the local path in
            // UpdateTempFolder, so the download lands where ExtractPackages and
            // CleanupPreviousUpdates look for it.
            _svcInstallerUrl = packagesUrlBase + "/svc/" + updateComponentInfo.File;
            _svcInstallerSavePath = UpdateTempFolder + "\\" + updateComponentInfo.File;
            _svcInstallerHash = updateComponentInfo.Hash;
        }

        public override string Name => _updateComponentInfo.Name;

        public override bool NeedUpdate()
        {
            var targetVersion = new Version(_updateComponentInfo.Version);
            var currentVersion = new Version(VentageSvcVersionDetector.GetVantageSvcVersion());

            LogUtil.Logger.Trace(string.Format("TargetVersion:{0}, CurrentVersion:{1}", targetVersion, currentVersion));

            this.CleanupPreviousUpdates(targetVersion <= currentVersion);

            return targetVersion > currentVersion;
        }

        protected override bool DownloadPackages()
        {           
            UpdateMaintainRecord("downloading");
            return HttpHelper.Download(_svcInstallerUrl, _svcInstallerSavePath, _svcInstallerHash);
        }
        
        protected override bool ExtractPackages(out string installationPath)
        {
            installationPath = null;
            UpdateMaintainRecord("extracting");
            // Extraction is staged under the configuration root, in one folder per target version,
            // before the files are copied to the installation folder.
            string tempFolder = VantageConfigUtil.ConfigurationRoot + "\\Update\\Svc\\Tmp\\" + _updateComponentInfo.Version;
            try
            {
                if (!ExtractCab(_svcInstallerSavePath, tempFolder))
                {
                    return false;
                }

                // installationPath is set before the folder is created, so a false from
                // CreateFolder or CopyDirectory returns with the path already set.
                installationPath = ServiceInstallationPath + "\\" + _updateComponentInfo.Version;

                if (!FileSystemUtil.SystemSecureFolder.CreateFolder(installationPath))
                {
                    return false;
                }

                if (!CopyDirectory(tempFolder, installationPath, true))
                {
                    return false;
                }                
            }
            catch (Exception e)
            {
                // Exceptions are only logged; execution falls through to the temp-folder delete
                // below.
                LogUtil.Logger.Warn("ServiceUpdate-" + Uuid + ":Exception during Extracting svc:" + e.Message);
            }

            try
            {
                // The recursive delete removes the staged copy. A failure here is logged at debug
                // level and does not change the result.
                Directory.Delete(tempFolder, true);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug(e.Message);
            }

            return true;
        }

        protected override bool GenerateMaintainRecords()
        {
            UpdateMaintainRecord("ready");
            return true;
        }

        protected override bool UpdateMaintainRecord(string state)
        {
            return true;
        }

        protected override void CleanupPreviousUpdates(bool allMatches)
        {
            try
            {
                var tempDi = new DirectoryInfo(UpdateTempFolder);
                // Only top-level .exe and .cab files in UpdateTempFolder are considered, and of
                // those only names matching ServiceInstallerNameRegex.
                var files = tempDi.GetFiles("*.exe", SearchOption.TopDirectoryOnly).ToList();
                files.AddRange(tempDi.GetFiles("*.cab", SearchOption.TopDirectoryOnly));

                foreach (var file in files)
                {
                    if (Regex.IsMatch(file.Name, ServiceInstallerNameRegex, RegexOptions.IgnoreCase))
                    {
                        // With allMatches false, a file whose name contains the target version
                        // string is kept, and every other matching installer is deleted.
                        if (allMatches || !file.Name.Contains(_updateComponentInfo.Version))
                        {
                            File.Delete(file.FullName);
                        }
                    }
                }

                // When nothing newer is offered, the folder named after the installed version,
                // together with its parent, is passed to DirectoryUtil.TryDeleteDirectory.
                if (allMatches)
                {
                    var currentVersion = new Version(VentageSvcVersionDetector.GetVantageSvcVersion());
                    var serviceInstallationPathSubFolder = new DirectoryInfo($@"{ServiceInstallationPath}\{currentVersion}");

                    DirectoryUtil.TryDeleteDirectory(serviceInstallationPathSubFolder.Parent?.FullName, serviceInstallationPathSubFolder.FullName);
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a missing temp folder or a locked file, stops the whole
                // cleanup and leaves the remaining files; it is logged at debug level.
                LogUtil.Logger.Debug("ServiceUpdate-" + Uuid + ":Exception while cleanup " + e.Message);
            }
        }
    }
}
