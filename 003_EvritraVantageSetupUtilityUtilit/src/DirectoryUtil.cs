/*
 * Static helpers that delete, copy, measure and create folders for a setup utility, logging each
 * action through LogUtil.Logger. DeleteFolder and CopyFolder catch errors and report them as a
 * bool, and CopyFolder hands the actual work to the recursive CopyAll. TryDeleteDirectory works
 * bottom-up: it deletes files, recurses into subfolders, then removes the emptied folder, and
 * anything it cannot remove now is queued for removal at the next reboot. GetDirectorySize adds up
 * file lengths and measures subfolders in parallel.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.Impersonate;

namespace Evritra.Vantage.SetupUtility.Utilities
{
    public class DirectoryUtil
    {
        /// <summary>
        /// Returns true when the folder is gone afterwards, so a null, empty or missing path counts
        /// as success; false only when Directory.Delete throws.
        /// </summary>
        public static bool DeleteFolder(string folderName)
        {
            bool result = false;
            if (string.IsNullOrEmpty(folderName) || !Directory.Exists(folderName))
            {
                LogUtil.Logger.Trace("Skip DeleteFolder: " + folderName + " cause param is null/empty or folder does not exist.");
                return true;
            }
            try
            {
                LogUtil.Logger.Info("DeleteFolder: " + folderName);
                // Recursive delete removes the whole tree, including subfolders and files.
                Directory.Delete(folderName, true);
                result = true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Exception while DirectoryUtil.DeleteFolder(" + folderName + "). ErrMsg: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Unlike DeleteFolder, a null or empty argument or a missing source returns false. Any
        /// exception raised while copying is logged and also gives false, and files copied before
        /// the failure stay in place.
        /// </summary>
        public static bool CopyFolder(string fromFolder, string toFolder)
        {
            bool result = false;
            if (string.IsNullOrEmpty(fromFolder) || string.IsNullOrEmpty(toFolder) || !Directory.Exists(fromFolder))
            {
                LogUtil.Logger.Info("Skip CopyFolder from: " + fromFolder + " to :" + toFolder + " cause either one of the folder is null/empty or fromFolder not exist");
                return false;
            }
            try
            {
                LogUtil.Logger.Info("CopyFolder from: " + fromFolder + " to : " + toFolder);
                DirectoryInfo srcFolder = new DirectoryInfo(fromFolder);
                DirectoryInfo targetFolder = new DirectoryInfo(toFolder);
                CopyAll(srcFolder, targetFolder);
                result = true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Exception while DirectoryUtil.CopyFolder(" + fromFolder + ", " + toFolder + "). ErrMsg: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Depth-first copy. The target is created if needed, existing target files are
        /// overwritten, and files already in the target that are not in the source are kept.
        /// Exceptions are not caught here and reach the caller.
        /// </summary>
        public static void CopyAll(DirectoryInfo from, DirectoryInfo to)
        {
            if (!Directory.Exists(to.FullName))
            {
                Directory.CreateDirectory(to.FullName);
            }
            foreach (FileInfo file in from.GetFiles())
            {
                file.CopyTo(Path.Combine(to.FullName, file.Name), true);
            }
            foreach (DirectoryInfo folder in from.GetDirectories())
            {
                // CreateSubdirectory returns the existing subfolder when it is already there, so
                // copying onto an existing tree works.
                DirectoryInfo subFolder = to.CreateSubdirectory(folder.Name);
                CopyAll(folder, subFolder);
            }
        }

        /// <summary>
        /// Never throws: each level logs its own failures. excludeFolder must equal the full
        /// subfolder path exactly as Directory.GetDirectories returns it, since Equals is a
        /// case-sensitive ordinal match, and an excluded subfolder also stops its parent from being
        /// removed because the parent is no longer empty.
        /// </summary>
        public static void TryDeleteDirectory(string folder, string excludeFolder = null)
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    return;
                }
                LogUtil.Logger.Info("TryDeleteDirectory(" + folder + ")");
                foreach (string filePath in Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Info("Pending delete file: " + filePath + ". " + ex.Message);
                        // MoveFileEx with no destination and the delay-until-reboot flag asks
                        // Windows to delete the locked file at the next restart.
                        NativeMethods.MoveFileEx(filePath, null, NativeMethods.MoveFileFlags.MovefileDelayUntilReboot);
                    }
                }
                foreach (string directory in Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly))
                {
                    if (directory.Equals(excludeFolder))
                    {
                        LogUtil.Logger.Debug("skipping " + excludeFolder);
                        continue;
                    }
                    LogUtil.Logger.Info("Recursive pending delete folder: " + directory);
                    TryDeleteDirectory(directory, excludeFolder);
                }
                try
                {
                    // The folder is removed only when nothing is left in it, for example after an
                    // excluded subfolder or a locked file; otherwise it is left in place with no
                    // error.
                    if (!Directory.GetDirectories(folder).Any() && !Directory.GetFiles(folder).Any())
                    {
                        Directory.Delete(folder);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Info("Pending delete folder: " + folder + ". " + ex.Message);
                    // A folder that cannot be removed now is also scheduled for deletion at
                    // reboot.
                    NativeMethods.MoveFileEx(folder, null, NativeMethods.MoveFileFlags.MovefileDelayUntilReboot);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("TryDeleteDirectory(" + folder + ") failed. " + ex.Message);
            }
        }

        /// <summary>
        /// Returns 0 for a null or missing directory; otherwise the total byte count of its files,
        /// plus every nested folder when recursive is true.
        /// </summary>
        public static long GetDirectorySize(DirectoryInfo directoryInfo, bool recursive = true)
        {
            long directorySize = 0L;
            if (directoryInfo == null || !directoryInfo.Exists)
            {
                return directorySize;
            }
            foreach (FileInfo fileInfo in directoryInfo.GetFiles())
            {
                // Interlocked keeps the shared total consistent, because the parallel loop below
                // also adds to the same local variable.
                Interlocked.Add(ref directorySize, fileInfo.Length);
            }
            if (recursive)
            {
                // Each subfolder is measured on its own worker, and its result is added atomically
                // to the total.
                Parallel.ForEach(directoryInfo.GetDirectories(), delegate (DirectoryInfo subDirectory)
                {
                    Interlocked.Add(ref directorySize, GetDirectorySize(subDirectory, recursive));
                });
            }
            return directorySize;
        }

        /// <summary>
        /// The temp path is read inside the ImpersonateHelper scope, which is disposed before the
        /// value is returned.
        /// </summary>
        public static string GetTempPath()
        {
            string tempPath;
            using (new ImpersonateHelper())
            {
                tempPath = Path.GetTempPath();
            }
            return tempPath;
        }

        /// <summary>
        /// Returns true both when the folder already existed and when it was created; any
        /// exception, such as a bad path or denied access, gives false.
        /// </summary>
        public static bool CreateFolderIfNotExisted(string folderPath)
        {
            try
            {
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
