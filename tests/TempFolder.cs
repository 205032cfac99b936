/*
 * Gives each test a private folder under the system temp path, with helpers that write text files
 * and cabinets at relative paths, and removes the whole tree on Dispose.
 */
using System;
using System.IO;

namespace Tests
{
    /// <summary>
    /// A fresh folder under the temp path, deleted with its contents on dispose.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            // The N format gives 32 hex digits without dashes, so each instance gets its own
            // folder name.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "evtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        /// <summary>
        /// Creates any missing parent folders and returns the full path for use in assertions.
        /// </summary>
        public string Write(string relativePath, string text)
        {
            var full = System.IO.Path.Combine(Path, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }

        /// <summary>
        /// A cabinet of the files, made with gcab.
        /// </summary>
        public string WriteCabinet(string relativePath, params string[] files)
        {
            var cabinet = System.IO.Path.Combine(Path, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cabinet));
            using (var gcab = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("gcab", $"-c -n {cabinet} {string.Join(" ", files)}") { UseShellExecute = false }))
            {
                // The cabinet path is returned whether or not gcab succeeded, since its exit code
                // is not checked.
                gcab.WaitForExit();
            }
            return cabinet;
        }

        public void Dispose()
        {
            // Skips a folder the test has already removed.
            if (Directory.Exists(Path))
            {
                Directory.Delete(Path, true);
            }
        }
    }
}
