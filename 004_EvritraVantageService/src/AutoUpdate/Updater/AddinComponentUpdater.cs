/*
 * Updates one subscribed addin. NeedUpdate compares the server version with the installed manifest
 * and checks the installed folder. DoUpdate from the base class then downloads the manifest and
 * cab into a per-addin folder under the update temp folder, extracts the cab into a version-named
 * folder under the addin root, and writes the state of each step to a State file there. Leftover
 * cabs are pruned or the whole temp folder is removed, depending on whether an update is needed.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.Addin;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;

namespace Evritra.VantageService.AutoUpdate.Updater
{
    internal class AddinComponentUpdater : ComponentUpdaterBase
    {
        private readonly UpdateComponent _updateComponentInfo;
        private readonly string _manifestUrl;
        private readonly string _manifestSavePath;
        private readonly string _manifestHash;
        private readonly string _addinCabUrl;
        private readonly string _addinCabSavePath;
        private readonly string _addinCabHash;
        private static readonly string AddinFolder = VantageConfigUtil.AddinRootFolder + @"\";
        private const string AddinCabRegex = @".+Addin\.\d+\.\d+\.\d+\.\d+\.cab";

        public AddinComponentUpdater(UpdateComponent updateComponentInfo, string packagesUrlBase)
        {
            _updateComponentInfo = updateComponentInfo;
            _manifestUrl = packagesUrlBase + "/Addins/" + updateComponentInfo.Name + "/" + updateComponentInfo.Version + "/" + "AddinManifest.xml";
            _manifestSavePath = UpdateTempFolder + @"Addins\" + updateComponentInfo.Name + @"\AddinManifest.xml";
            _manifestHash = updateComponentInfo.ManifestHash;

            _addinCabUrl = packagesUrlBase + "/Addins/" + updateComponentInfo.Name + "/" + updateComponentInfo.Version + "/" + updateComponentInfo.File;
            _addinCabSavePath = UpdateTempFolder + @"Addins\" + updateComponentInfo.Name + @"\" + updateComponentInfo.File;
            _addinCabHash = updateComponentInfo.Hash;
        }

        public override string Name => _updateComponentInfo.Name;

        public override bool NeedUpdate()
        {
            var currentAddinManifestPath = AddinFolder + @"\" + _updateComponentInfo.Name + @"\AddinManifest.xml";
            // A server version string that is not a valid version makes the Version constructor
            // throw out of NeedUpdate.
            var serverVersion = new Version(_updateComponentInfo.Version);
            // Gives 0.0 when the manifest is missing or unparsable, so the local path names
            // version 0.0.
            var localVersion = GetAddinVersion(currentAddinManifestPath);
            var localPath = $@"{AddinFolder}\{_updateComponentInfo.Name}\{localVersion}\";
            var updateRequired = false;

            if (!ValidateAddin(localPath))
            {
                updateRequired = true;
                //download again
            }
            else if (serverVersion > localVersion)
            {
                updateRequired = true;
                //do update
            }
            else if (serverVersion == localVersion && !CvHelper.CheckFileHash(currentAddinManifestPath, _updateComponentInfo.ManifestHash))
            {
                updateRequired = true;
                //do update
            }
            else if (_updateComponentInfo.IsRollback && serverVersion < localVersion)
            {
                updateRequired = true;
                //do update
            }

            // With no update due, the whole per-addin temp folder is deleted; otherwise only cabs
            // of other versions are removed.
            CleanupPreviousUpdates(!updateRequired);// all matches toe delete if there is no update required
            return updateRequired;
        }

        /// <summary>
        /// Always fetches the manifest, passing its expected hash. The cab download is skipped when
        /// the target version folder already validates from an earlier, interrupted run.
        /// </summary>
        protected override bool DownloadPackages()
        {
            UpdateMaintainRecord("downloading");
            if (!HttpHelper.Download(_manifestUrl, _manifestSavePath, _manifestHash))
            {
                LogUtil.Logger.Warn($"ServiceUpdate-{Uuid}:Failed to Download AddinManifest from {_manifestUrl}");
                return false;
            }

            if (ValidateAddin(AddinFolder + @"\" + _updateComponentInfo.Name + @"\" + _updateComponentInfo.Version + @"\"))
            {
                //no need to download again
                return true;
            }
            if (!HttpHelper.Download(_addinCabUrl, _addinCabSavePath, _addinCabHash))
            {
                LogUtil.Logger.Warn($"ServiceUpdate-{Uuid}:Failed to dowanload addin from {_addinCabSavePath}");
                return false;
            }

            return true;

        }

        /// <summary>
        /// installationPath is assigned before any check, so it is set even when this step fails.
        /// </summary>
        protected override bool ExtractPackages(out string installationPath)
        {
            UpdateMaintainRecord("extracting");
            installationPath = AddinFolder + @"\" + _updateComponentInfo.Name + @"\" + _updateComponentInfo.Version + @"\";
            // Reuses a folder that validates, so a run that stopped after extraction does not
            // unpack again.
            if (ValidateAddin(installationPath))//addin already extracted in previous update process
            {
                return true;
            }

            if (!ExtractCab(_addinCabSavePath, installationPath))
            {
                LogUtil.Logger.Warn($"ServiceUpdate-{Uuid}:Failed to Extract the cab file");
                return false;
            }

            // Validates after unpacking so a corrupt extraction is reported as a failure rather
            // than installed.
            if (!ValidateAddin(installationPath))
            {
                LogUtil.Logger.Warn($"ServiceUpdate-{Uuid}:Addins files are crupted:{installationPath}");
                return false;
            }

            try
            {
                File.Delete(_addinCabSavePath);
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Debug($"ServiceUpdate-{Uuid}:Failed to delete addinCab:{ex.Message}");
            }

            return false;
        }

        protected override bool GenerateMaintainRecords()
        {
            return UpdateMaintainRecord("ready");
        }

        /// <summary>
        /// Overwrites the State file with the step name ("downloading", "extracting" or "ready"),
        /// creating the per-addin temp folder first when the file is missing.
        /// </summary>
        protected override bool UpdateMaintainRecord(string state)
        {
            try
            {
                var file = new FileInfo(UpdateTempFolder + @"Addins\" + _updateComponentInfo.Name + @"\State");
                if (!file.Exists)
                {
                    file.Directory?.Create();
                }
                File.WriteAllText(file.FullName, state);
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"failed to GenerateMaintainRecord {ex.Message}");
            }
            return false;
        }

        protected override void CleanupPreviousUpdates(bool allMatches)
        {
            try
            {
                var localUpdateFolder = new DirectoryInfo($@"{UpdateTempFolder}\Addins\{_updateComponentInfo.Name}");
                if (!localUpdateFolder.Exists)
                {
                    return;
                }

                if (allMatches)
                {
                    localUpdateFolder.Delete(true);
                    return;
                }

                var cabfilePaths = localUpdateFolder.GetFiles("*.cab");
                foreach (var it in cabfilePaths)
                {
                    if (Regex.IsMatch(it.Name, AddinCabRegex) && !it.Name.Contains(_updateComponentInfo.Version))
                    {
                        File.Delete(it.FullName);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Debug($"Exception while cleanup {ex.Message}");
            }
        }

        private static bool ValidateAddin(string destinationPath)
        {
            return AddinValidator.ValidateAddin(destinationPath);
        }

        /// <summary>
        /// Returns 0.0 for a missing or unreadable manifest, so any real server version compares as
        /// newer.
        /// </summary>
        private static Version GetAddinVersion(string manifestPath)
        {
            try
            {
                if (File.Exists(manifestPath))
                {
                    var manifest = AddinManifest.FromXml(File.ReadAllText(manifestPath));
                    return new Version(manifest.Version);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Not able to parse manifest," + ex.Message);
            }

            return new Version();
        }
    }
}
