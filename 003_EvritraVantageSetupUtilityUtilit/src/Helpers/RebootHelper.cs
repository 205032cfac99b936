using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities;
using Microsoft.Win32;

namespace Evritra.Vantage.SetupUtility.Helpers
{
    /// <summary>
    /// Deletes pending for the next restart, where Windows records them: pairs of source and
    /// destination in PendingFileRenameOperations, a delete having an empty destination.
    /// </summary>
    public static class RebootHelper
    {
        private const string SessionManagerKey = @"SYSTEM\CurrentControlSet\Control\Session Manager";
        private const string PendingOperations = "PendingFileRenameOperations";
        private const string NtPathPrefix = @"\??\";

        /// <summary>
        /// True when a delete of the path, or of something below it, waits for the next restart.
        /// </summary>
        public static bool NeedRebootDelete(string path)
        {
            var operations = ReadOperations();
            for (var i = 0; i + 1 < operations.Length; i += 2)
            {
                if (operations[i + 1].Length == 0 && IsAtOrBelow(operations[i], path))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops the pending deletes of the service's folders: its data and its install folder.
        /// </summary>
        public static void CancelRebootDeleteForVantageService()
        {
            try
            {
                var folders = new[]
                {
                    VantageConfigUtil.ServiceConfigRoot,
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Evritra\VantageService"
                };
                var operations = ReadOperations();
                var kept = Enumerable.Range(0, operations.Length / 2)
                    .Where(pair => operations[2 * pair + 1].Length != 0 || !folders.Any(folder => IsAtOrBelow(operations[2 * pair], folder)))
                    .SelectMany(pair => new[] { operations[2 * pair], operations[2 * pair + 1] })
                    .ToArray();
                if (kept.Length == operations.Length)
                {
                    return;
                }
                using (var key = Registry.LocalMachine.OpenSubKey(SessionManagerKey, true))
                {
                    key?.SetValue(PendingOperations, kept, RegistryValueKind.MultiString);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Cancel pending deletes failed. " + ex.Message);
            }
        }

        /// <summary>
        /// Restarts Windows at once.
        /// </summary>
        public static void RebootSystem()
        {
            try
            {
                Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true });
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Restart failed. " + ex.Message);
            }
        }

        private static string[] ReadOperations()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(SessionManagerKey))
            {
                // An empty destination (a delete) may come back as null.
                return (key?.GetValue(PendingOperations) as string[] ?? new string[0]).Select(entry => entry ?? string.Empty).ToArray();
            }
        }

        private static bool IsAtOrBelow(string pending, string path)
        {
            var source = pending.StartsWith(NtPathPrefix, StringComparison.Ordinal) ? pending.Substring(NtPathPrefix.Length) : pending;
            var folder = path.TrimEnd('\\', '/');
            return source.Equals(folder, StringComparison.OrdinalIgnoreCase)
                || source.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || source.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase);
        }
    }
}
