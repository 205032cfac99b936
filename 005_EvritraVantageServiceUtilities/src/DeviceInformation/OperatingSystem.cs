using System;
using System.Globalization;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    /// <summary>
    /// Windows' own description of itself under HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion,
    /// the system locale under HKLM\SYSTEM\CurrentControlSet\Control\Nls\Locale and the S mode
    /// policy under HKLM\SYSTEM\CurrentControlSet\Control\CI\Policy.
    /// </summary>
    public class OperatingSystem
    {
        private const string CurrentVersionKey = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        public string OsName => Device.Registry.QueryValue(CurrentVersionKey, "ProductName", true);

        public string OsSku => Device.Registry.QueryValue(CurrentVersionKey, "EditionID", true);

        public string OsBitness => Environment.Is64BitOperatingSystem ? "64" : "32";

        /// <summary>
        /// Major.minor.build.revision, for example 10.0.22631.2861.
        /// </summary>
        public string OsFullVersion => string.Join(".",
            Device.Registry.QueryValue(CurrentVersionKey, "CurrentMajorVersionNumber", true),
            Device.Registry.QueryValue(CurrentVersionKey, "CurrentMinorVersionNumber", true),
            Device.Registry.QueryValue(CurrentVersionKey, "CurrentBuildNumber", true),
            Device.Registry.QueryValue(CurrentVersionKey, "UBR", true));

        /// <summary>
        /// The install time, which Windows keeps as seconds since 1970 (UTC).
        /// </summary>
        public DateTime FirstRunDate => DateTimeOffset.FromUnixTimeSeconds(
            long.Parse(Device.Registry.QueryValue(CurrentVersionKey, "InstallDate", true) ?? "0", CultureInfo.InvariantCulture)).UtcDateTime;

        /// <summary>
        /// The system locale's name, for example en-US; the locale is kept as a hex LCID.
        /// </summary>
        public string CurrentLocale
        {
            get
            {
                var lcid = Device.Registry.QueryValue(@"HKLM\SYSTEM\CurrentControlSet\Control\Nls\Locale", "", true);
                return lcid == null
                    ? CultureInfo.InstalledUICulture.Name
                    : new CultureInfo(int.Parse(lcid, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).Name;
            }
        }

        /// <summary>
        /// The locale's country, for example US.
        /// </summary>
        public string CurrentGeo => new RegionInfo(CurrentLocale).TwoLetterISORegionName;

        public bool IsSMode => Device.Registry.QueryValue(@"HKLM\SYSTEM\CurrentControlSet\Control\CI\Policy", "SkuPolicyRequired", true) == "1";
    }
}
