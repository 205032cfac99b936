/*
 * Guards the add-in host executables. ValidateAndLockAddinHosts checks each architecture template
 * with CvHelper and keeps a read stream open on each one that passes. GetAddinHostPath picks the
 * template matching the add-in assembly's processor architecture and creates a per-add-in hard
 * link or copy, with its .config file. It byte-compares both against the template and keeps them
 * open as well. Files opened with File.OpenRead share only reading, so held files cannot be opened
 * for writing. Validation must run first, because a template missing from LockedHosts makes every
 * later GetAddinHostPath call for that architecture throw.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;
using Vanara.PInvoke;

namespace Evritra.VantageService.Addin
{
    internal class AddinHostValidator
    {
        /// <summary>
        /// Maps a file path to its open streams. Having a key means the file passed its check and
        /// is still held.
        /// </summary>
        private static readonly ConcurrentDictionary<string, FileStream[]> LockedHosts
            = new ConcurrentDictionary<string, FileStream[]>();

        private static readonly Dictionary<string, string> AddinHostMap = new Dictionary<string, string>
        {
            ["MSIL"] = AppDomain.CurrentDomain.BaseDirectory + "\\Evritra.Vantage.AddinHost.exe",
            ["AMD64"] = AppDomain.CurrentDomain.BaseDirectory + "\\Evritra.Vantage.AddinHost.Amd64.exe",
            ["X86"] = AppDomain.CurrentDomain.BaseDirectory + "\\Evritra.Vantage.AddinHost.x86.exe",
        };
        
        public static void ValidateAndLockAddinHosts()
        {
            // The result is ignored. A failed template simply stays out of LockedHosts.
            foreach (string hostExe in AddinHostMap.Values)
            {
                LockAndValidate(hostExe);
            }
        }

        public static string GetAddinHostPath(string addinPath, string addinName)
        {
            if (!File.Exists(addinPath))
            {
                throw new FileNotFoundException("the addin is not on the machine.", addinPath);
            }

            // The assembly's metadata is read without loading it. Uppercasing turns values such as
            // Amd64 into AMD64 to match the map keys. Values such as Arm or None find no template
            // and throw.
            string processorArchitecture = AssemblyName.GetAssemblyName(addinPath).ProcessorArchitecture.ToString()
                .ToUpperInvariant();
            if (!AddinHostMap.TryGetValue(processorArchitecture, out var template))
            {
                throw new PlatformNotSupportedException(processorArchitecture + " is not supported in our platform");
            }

            // Each add-in gets its own named copy of the host, e.g. Evritra.Vantage.Foo gives
            // EvritraVantage-(Foo).exe.
            var hostPath = AppDomain.CurrentDomain.BaseDirectory + "\\EvritraVantage-(" +
                           addinName.Replace("Evritra.Vantage.", string.Empty) + ").exe";
            CopyAndLockAddinHost(template, hostPath);
            return hostPath;
        }

        public static void ReleaseAllAddinHosts()
        {
            // Only closes streams. Per-add-in copies stay on disk.
            foreach (var fileStreams in LockedHosts.Values)
            {
                foreach (var fileStream in fileStreams)
                {
                    fileStream.Dispose();
                }
            }

            // Released hosts are no longer held, so they count as unchecked again.
            LockedHosts.Clear();
        }

        private static void CopyAndLockAddinHost(string originalHost, string targetHostPath)
        {
            if (!LockedHosts.ContainsKey(originalHost))
                throw new PlatformNotSupportedException(originalHost + " Cruptted! will not load addin");

            // A target already held cannot have changed since it was checked, so it is reused as
            // is.
            if (LockedHosts.ContainsKey(targetHostPath))
            {
                LogUtil.Logger.Trace()?.Invoke(targetHostPath + " is created and trusted!");
                return;
            }

            // FileIdentical returns false for a missing target, so a missing or differing copy is
            // recreated. A hard link is tried first, and the file is copied when the link cannot
            // be made.
            if (!FileIdentical(originalHost, targetHostPath))
            {
                if (File.Exists(targetHostPath))
                {
                    File.Delete(targetHostPath);
                }

                if (!Kernel32.CreateHardLink(targetHostPath, originalHost, null))
                {
                    File.Copy(originalHost, targetHostPath);
                }
            }

            string targetConfigPath = targetHostPath + ".config";
            string originalConfigPath = originalHost + ".config";

            // The argument order does not matter, because the byte comparison is symmetric.
            if (!FileIdentical(targetConfigPath, originalConfigPath))
            {
                if (File.Exists(targetConfigPath))
                {
                    File.Delete(targetConfigPath);
                }

                if (!Kernel32.CreateHardLink(targetConfigPath, originalConfigPath, null))
                {
                    File.Copy(originalConfigPath, targetConfigPath);
                }
            }

            FileStream hostStream = null;
            FileStream configStream = null;
            try
            {
                // The target is opened before it is compared, so the compared bytes are the ones
                // held against writers from then on.
                hostStream = File.OpenRead(targetHostPath);
                if (!FileIdentical(originalHost, targetHostPath))
                {
                    hostStream.Dispose();
                    throw new PlatformNotSupportedException(targetHostPath + " Not trusted!! will not load addin");
                }

                configStream = File.OpenRead(targetConfigPath);
                if (!FileIdentical(originalConfigPath, targetConfigPath))
                {
                    configStream.Dispose();
                    throw new PlatformNotSupportedException(targetConfigPath + " Not trusted!! will not load addin");
                }

                // Both streams are stored under the host path. The config path never becomes a
                // key.
                LockedHosts[targetHostPath] = new[] {hostStream, configStream};
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
                // Closes whatever was opened before rethrowing, so a failed target is neither held
                // nor listed.
                hostStream?.Dispose();
                configStream?.Dispose();
                throw e;
            }
        }

        private static bool LockAndValidate(string hostExe)
        {
            if (LockedHosts.ContainsKey(hostExe))
                return true;

            // The file is opened before the trust check, so it cannot be rewritten between the
            // check and the lock.
            var fileStream = File.OpenRead(hostExe);
            if (CvHelper.IsAssemblyTrusted(hostExe, out var details))
            {
                LockedHosts[hostExe] = new[] {fileStream};

                return true;
            }

            LogUtil.Logger.Error(details);
            fileStream.Dispose();

            return false;
        }

        /// <summary>
        /// Compares two files byte by byte after checking their lengths match. Any I/O error, such
        /// as a missing file, yields false.
        /// </summary>
        private static bool FileIdentical(string file1, string file2)
        {
            try
            {
                using (FileStream fileSrc = new FileStream(file1, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream fileDst = new FileStream(file2, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (fileSrc.Length != fileDst.Length)
                        return false;

                    int val1;
                    int val2;
                    do
                    {
                        val1 = fileSrc.ReadByte();
                        val2 = fileDst.ReadByte();
                    }
                    while ((val1 == val2) && (val1 != -1));

                    return val1 == val2;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Trace(e.Message);
            }

            return false;
        }
    }
}
