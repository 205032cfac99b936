using System;

namespace Evritra.VantageService.Utilities
{
    /// <summary>
    /// The service's folders under the common application data folder.
    /// </summary>
    public static class VantageConfigUtil
    {
        public static string ConfigurationRoot { get; } =
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Evritra\\Vantage";

        public static string ServiceConfigRoot { get; } =
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Evritra\\VantageService";

        public static string AddinRootFolder { get; } = ConfigurationRoot + "\\Addins";
    }
}
