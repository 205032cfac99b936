using System;
using System.Globalization;
using System.Linq;
using Evritra.VantageService.Utilities.DeviceInformation;
using Microsoft.Win32;

namespace Evritra.Vantage.SetupUtility.Utilities
{
    public static class OsInfo
    {
        /// <summary>
        /// The languages whose license agreement differs by region or script.
        /// </summary>
        private static readonly string[] RegionalEulaLanguages = { "es-la", "pt-br", "pt-pt", "zh-hans", "zh-hant", "zh-tw" };

        public static string OsVersion => Device.Os.OsFullVersion;

        public static bool IsSMode => Device.Os.IsSMode;

        public static bool IsArm => Device.Processor.ProcessorArchitecture?.StartsWith("ARM", StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>
        /// The user's language as the license agreements are keyed: lowercase, with its region or
        /// script only where one has its own agreement ("pt-BR" gives "pt-br", "fr-CA" gives "fr").
        /// </summary>
        public static string PreferedEulanguage
        {
            get
            {
                for (var culture = CultureInfo.CurrentUICulture; !string.IsNullOrEmpty(culture.Name); culture = culture.Parent)
                {
                    var name = culture.Name.ToLowerInvariant();
                    if (RegionalEulaLanguages.Contains(name))
                    {
                        return name;
                    }
                }
                return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            }
        }
    }

    public static class ServiceUtil
    {
        /// <summary>
        /// The service's program file as its registry entry names it; null when it has none.
        /// </summary>
        public static string GetServicePath(string serviceName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName))
            {
                var imagePath = key?.GetValue("ImagePath") as string;
                return imagePath == null ? null : Environment.ExpandEnvironmentVariables(imagePath).Trim('"');
            }
        }
    }
}
