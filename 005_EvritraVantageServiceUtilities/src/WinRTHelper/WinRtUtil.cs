/*
 * Answers package-identity questions: a process's family name from a two-call native query on a
 * limited-rights handle, an installed app's version from the first matching WinRT package, and a
 * family name, Name_PublisherId, cut straight from a full name.
 */
using System;
using System.Linq;
using System.Text;
using Evritra.VantageService.Utilities.DeviceInformation;
using Windows.Management.Deployment;

namespace Evritra.VantageService.Utilities.WinRTHelper
{
    public static class WinRtUtil
    {
        private const int ErrorInsufficientBuffer = 122;

        /// <summary>
        /// The package family name of the process; null for a process without package identity.
        /// </summary>
        public static string GetPackageFamilyName(uint pid)
        {
            // A process that cannot be opened gives null before any package query is made.
            var process = NativeMethods.OpenProcess(NativeMethods.ProcessQueryLimitedInformation, false, pid);
            if (process == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                var length = 0u;
                // The first call passes no buffer; only ErrorInsufficientBuffer, with length set
                // to the size needed, lets the second call run, and any other result gives null.
                if (NativeMethods.GetPackageFamilyName(process, ref length, null) != ErrorInsufficientBuffer)
                {
                    return null;
                }
                var name = new StringBuilder((int)length);
                return NativeMethods.GetPackageFamilyName(process, ref length, name) == 0 ? name.ToString() : null;
            }
            finally
            {
                // Reached on every return after a successful open.
                NativeMethods.CloseHandle(process);
            }
        }

        public static bool IsSmode()
        {
            return Device.Os.IsSMode;
        }

        /// <summary>
        /// Name_Version_Architecture_ResourceId_PublisherId gives Name_PublisherId.
        /// </summary>
        public static string PackageFamilyNameFromFullName(string packageFullName)
        {
            var parts = packageFullName.Split('_');
            return parts[0] + "_" + parts[parts.Length - 1];
        }
    }

    public class UapAppModel
    {
        /// <summary>
        /// The installed version of the app, for example 10.2311.5.0; null when it is not installed.
        /// </summary>
        public string GetAppxVersion(string packageFamilyName)
        {
            // When several packages share the family, only the first one returned is read.
            var package = new PackageManager().FindPackages(packageFamilyName).FirstOrDefault();
            if (package == null)
            {
                return null;
            }
            var version = package.Id.Version;
            return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }
    }
}
