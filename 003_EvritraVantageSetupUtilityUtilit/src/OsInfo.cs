using System;
using System.Collections.Generic;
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
        private static readonly string[] RegionalEulaLanguages = { "pt-br", "pt-pt", "zh-hans", "zh-hant", "zh-tw" };

        /// <summary>
        /// The countries of Latin America with a Spanish culture; their Spanish has the agreement
        /// "es-la", as has Latin-American Spanish itself ("es-419").
        /// </summary>
        private static readonly string[] LatinAmericanRegions =
            { "419", "ar", "bo", "cl", "co", "cr", "cu", "do", "ec", "gt", "hn", "mx", "ni", "pa", "pe", "pr", "py", "sv", "uy", "ve" };

        /// <summary>
        /// Languages whose agreement is keyed otherwise than by their ISO code.
        /// </summary>
        private static readonly Dictionary<string, string> EulaLanguageKeys = new Dictionary<string, string> { ["cs"] = "cz", ["fil"] = "tl" };

        public static string OsVersion => Device.Os.OsFullVersion;

        public static bool IsSMode => Device.Os.IsSMode;

        public static bool IsArm => Device.Processor.ProcessorArchitecture?.StartsWith("ARM", StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>
        /// The user's language as the license agreements are keyed: lowercase, with its region or
        /// script only where one has its own agreement ("pt-BR" gives "pt-br", "fr-CA" gives "fr",
        /// "es-MX" gives "es-la", "cs-CZ" gives "cz").
        /// </summary>
        public static string PreferredEulaLanguage
        {
            get
            {
                for (var culture = CultureInfo.CurrentUICulture; !string.IsNullOrEmpty(culture.Name); culture = culture.Parent)
                {
                    var name = culture.Name.ToLowerInvariant();
                    if (name.StartsWith("es-", StringComparison.Ordinal) && LatinAmericanRegions.Contains(name.Substring(3)))
                    {
                        return "es-la";
                    }
                    if (RegionalEulaLanguages.Contains(name))
                    {
                        return name;
                    }
                }
                var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                return EulaLanguageKeys.TryGetValue(language, out var key) ? key : language;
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
