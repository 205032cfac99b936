using System;
using System.Diagnostics;
using System.IO;

namespace Evritra.VantageService.Utilities.CabUtil
{
    /// <summary>
    /// A cabinet file, held open for reading from construction to Dispose so it cannot be replaced
    /// while it is unpacked. Unpacking hands on to Windows' expand.exe.
    /// </summary>
    public sealed class Cab : IDisposable
    {
        private const int ExpandTimeoutMs = 5 * 60 * 1000;
        private readonly string _cabPath;
        private readonly FileStream _hold;

        public Cab(string cabPath)
        {
            _cabPath = Path.GetFullPath(cabPath);
            _hold = new FileStream(_cabPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Unpacks every file into the destination folder, creating it; true when expand succeeds.
        /// </summary>
        public bool UnPack(string destinationPath)
        {
            Directory.CreateDirectory(destinationPath);
            var info = new ProcessStartInfo("expand.exe", $"\"{_cabPath}\" -F:* \"{Path.GetFullPath(destinationPath)}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using (var expand = Process.Start(info))
            {
                var output = expand.StandardOutput.ReadToEnd();
                if (expand.WaitForExit(ExpandTimeoutMs) && expand.ExitCode == 0)
                {
                    return true;
                }
                LogUtil.Logger.Warn("expand " + _cabPath + " failed: " + output);
                return false;
            }
        }

        public void Dispose()
        {
            _hold.Dispose();
        }
    }
}
