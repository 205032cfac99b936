/*
 * Derives fixed folder paths once, when the class is first used, from the common data folder; the
 * add-in folder sits inside the configuration root.
 */
using System;
using System.IO;

namespace Evritra.VantageService.Utilities
{
    /// <summary>
    /// The service's folders under the common application data folder (%ProgramData%).
    /// </summary>
    public static class VantageConfigUtil
    {
        /// <summary>
        /// The ProgramData variable, when set, takes precedence over the special-folder lookup.
        /// </summary>
        private static readonly string CommonData = Environment.GetEnvironmentVariable("ProgramData")
            ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public static string ConfigurationRoot { get; } = Path.Combine(CommonData, "Evritra", "Vantage");

        public static string ServiceConfigRoot { get; } = Path.Combine(CommonData, "Evritra", "VantageService");

        /// <summary>
        /// This reads ConfigurationRoot, so it must stay below it, because static initializers run
        /// in text order.
        /// </summary>
        public static string AddinRootFolder { get; } = Path.Combine(ConfigurationRoot, "Addins");
    }
}
