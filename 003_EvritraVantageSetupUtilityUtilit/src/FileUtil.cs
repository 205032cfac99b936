/*
 * File helpers for the setup utility: they read a file's version, copy files unconditionally or
 * only when the source is newer, and delete a file without throwing. Both copy methods first
 * create the target's folder through SystemSecureFolder.CreateFolder and then overwrite any
 * existing target.
 */
using System;
using System.Diagnostics;
using System.IO;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;

namespace Evritra.Vantage.SetupUtility.Utilities
{
    public class FileUtil
    {
        public static Version GetFileVersion(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                LogUtil.Logger.Info("GetFileVersion: filePath null/empty or file: " + filePath + " not exist.");
                return null;
            }
            try
            {
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
                LogUtil.Logger.Info($"GetFileVersion: {filePath} version: {fileVersionInfo.FileMajorPart}.{fileVersionInfo.FileMinorPart}.{fileVersionInfo.FileBuildPart}.{fileVersionInfo.FilePrivatePart}");
                return new Version(fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart, fileVersionInfo.FilePrivatePart);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Exception while GetFileVersion: " + filePath + ", ErrMsg: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns false when the source is missing or any step throws, such as creating the folder
        /// or copying.
        /// </summary>
        public static bool Copy(string src, string target)
        {
            try
            {
                if (File.Exists(src))
                {
                    FileInfo fileInfo = new FileInfo(target);
                    if (fileInfo.DirectoryName != null)
                    {
                        SystemSecureFolder.CreateFolder(fileInfo.DirectoryName);
                    }
                    File.Copy(src, target, true);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Exception while Copy " + src + " to " + target + ". ErrMsg: " + ex.Message);
            }
            return false;
        }

        public static bool CopyIfNewer(string src, string target)
        {
            try
            {
                if (!File.Exists(src))
                {
                    return false;
                }
                // When the target is absent, its time defaults to one second before the source
                // time, so the check below lets the copy go ahead.
                DateTime currentFileWriteTime = File.GetLastWriteTimeUtc(src);
                DateTime targetFileWriteTime = currentFileWriteTime.AddSeconds(-1.0);
                if (File.Exists(target))
                {
                    targetFileWriteTime = File.GetLastWriteTimeUtc(target);
                }
                // Copies only when the target is strictly older, in UTC. For example, source
                // 10:00:05 and target 10:00:05 gives false, and no copy is made.
                if (targetFileWriteTime >= currentFileWriteTime)
                {
                    return false;
                }
                FileInfo fileInfo = new FileInfo(target);
                if (fileInfo.DirectoryName != null)
                {
                    SystemSecureFolder.CreateFolder(fileInfo.DirectoryName);
                }
                File.Copy(src, target, true);
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Exception while Copy " + src + " to " + target + ". ErrMsg: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Every exception is swallowed and reported as false. A file that is already gone still
        /// returns true when its folder exists, because File.Delete does not throw for it.
        /// </summary>
        public static bool Delete(string filePath)
        {
            try
            {
                File.Delete(filePath);
                return true;
            }
            catch
            {
            }
            return false;
        }
    }
}
