/*
 * Defines the update steps shared by the component updaters: a subclass supplies download, extract
 * and record steps, and DoUpdate runs them in that order, stopping at the first one that returns
 * false. A static Uuid, regenerated by UpdateUuid at the start of each run, tags the log lines of
 * all updaters in that run. Cab extraction with a trust check and recursive directory copying are
 * provided for subclasses.
 */
using System;
using System.IO;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.Addin;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.CabUtil;
using Evritra.VantageService.Utilities.FileSystemUtil;

namespace Evritra.VantageService.AutoUpdate.Updater
{
    internal abstract class ComponentUpdaterBase
    {
        protected static readonly string UpdateTempFolder = VantageConfigUtil.ServiceConfigRoot + @"\Update\";
        /// <summary>
        /// Static and shared across all updater instances; null until UpdateUuid is first called.
        /// </summary>
        public static string Uuid { get; set; }

        public static void UpdateUuid()
        {
            Uuid = Guid.NewGuid().ToString();
        }

        public abstract string Name { get; }

        public abstract bool NeedUpdate();

        /// <summary>
        /// Short-circuits: if the download fails the path stays null, but a failing ExtractPackages
        /// may already have set it, so callers must rely on the return value.
        /// </summary>
        public bool DoUpdate(out string installationPath)
        {
            installationPath = null;
            return DownloadPackages() && ExtractPackages(out installationPath) && GenerateMaintainRecords();
        }

        protected abstract bool DownloadPackages();

        protected abstract bool ExtractPackages(out string installationPath);

        protected abstract bool GenerateMaintainRecords();

        protected abstract bool UpdateMaintainRecord(string state);

        protected abstract void CleanupPreviousUpdates(bool allMatches);

        /// <summary>
        /// The source must pass the trust check before the destination is touched. Any existing
        /// destination is then deleted (errors ignored, as when it is absent) and recreated before
        /// unpacking, so old files do not mix with new ones.
        /// </summary>
        protected static bool ExtractCab(string sourcePath, string destinationPath)
        {
            try
            {
                if (!CvHelper.IsAssemblyTrusted(sourcePath, out var message))
                {
                    LogUtil.Logger.Debug(message);
                    return false;
                }

                try
                {
                    Directory.Delete(destinationPath, true);
                }
                catch
                {
                    // ignored
                }

                SystemSecureFolder.CreateFolder(destinationPath);

                using (var cab = new Cab(sourcePath))
                {
                    return cab.UnPack(destinationPath);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"ServiceUpdate-{Uuid}:Failed to extract package from the {sourcePath} to {destinationPath}:{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns false for a missing source or any exception. Existing files at the destination
        /// are overwritten. When copySubDirs is set, recursion stops at the first subdirectory that
        /// fails, which can leave a partial copy.
        /// </summary>
        protected static bool CopyDirectory(string sourceDirName, string destDirName, bool copySubDirs)
        {
            try
            {
                var dir = new DirectoryInfo(sourceDirName);

                if (!dir.Exists)
                {
                    return false;
                }

                var dirs = dir.GetDirectories();
                
                // If the destination directory doesn't exist, create it.
                if (!Directory.Exists(destDirName))
                {
                    SystemSecureFolder.CreateFolder(destDirName);
                }

                // Get the file contents of the directory to copy.
                var files = dir.GetFiles();
                foreach (var file in files)
                {
                    // Create the path to the new copy of the file.
                    var temppath = Path.Combine(destDirName, file.Name);

                    // Copy the file.
                    file.CopyTo(temppath, true);
                }

                // If copySubDirs is true, copy the subdirectories.
                if (!copySubDirs)
                {
                    return true;
                }

                foreach (var subdir in dirs)
                {
                    // Create the subdirectory.
                    var temppath = Path.Combine(destDirName, subdir.Name);

                    // Copy the subdirectories.
                    if (!CopyDirectory(subdir.FullName, temppath, true))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"ServiceUpdate-{Uuid}:Exception while Directory Copy {ex.Message}");
            }
            return false;
        }

    }
}
