/*
 * Resolves the service's remote endpoint URLs from named registry values under one key, falling
 * back to built-in defaults. Each property getter calls GetValueOrDefault afresh, so every read
 * goes to the registry. A stored override is used only when CvHelper.IsInternalHost reports true.
 * Otherwise the default is written back under the same value name.
 */
using System;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace Evritra.VantageService.Configurations
{
    static class CloudLinks
    {
        /// <summary>
        /// Single registry key holding every override; each property reads one named value beneath
        /// it.
        /// </summary>
        private const string CloudLinksKey =
            @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritra\VantageService\CloudLinks";


        private const string DefaultHypothesisLocation =
            "https://files.vendor.example/enm/vantage30/service/Hypothesis/HypothesisGroups.xml";

        private const string DefaultPackages =
            "https://files.vendor.example/enm/vantage30/packages";

        private const string DefaultUpeUrlHost = "https://api.vendor.example";

        private const string DefaultHashUrl =
            "https://files.vendor.example/enm/vantage30/service/CertHash/VantageCertHash.xml";

        private const string
            DefaultSubscriptionLocation = "https://files.vendor.example/enm/vantage30/subscription/stable/";

        private const string
            DefaultConfigLocation = "https://files.vendor.example/enm/vantage30/service/ConfigService/stable/";


        /// <summary>
        /// Value names are fixed strings and differ from some property names: ConfigLocation reads
        /// the value DefaultConfigLocation, and HypothesisLocation reads Hypothesis.
        /// </summary>
        public static string ConfigLocation => GetValueOrDefault("DefaultConfigLocation", DefaultConfigLocation);

        public static string SubscriptionLocation =>
            GetValueOrDefault("DefaultSubscriptionLocation", DefaultSubscriptionLocation);

        public static string HypothesisLocation => GetValueOrDefault("Hypothesis", DefaultHypothesisLocation);

        public static string PackagesLocation => GetValueOrDefault("Packages", DefaultPackages);

        public static string UpeUrlBase => GetValueOrDefault("UpeUrlHost", DefaultUpeUrlHost);

        public static string VantageCertHash => GetValueOrDefault("CertHash", DefaultHashUrl);


        private static string GetValueOrDefault(string valueName, string defaultValue)
        {
            try
            {
                var value = Device.Registry.QueryValue(CloudLinksKey, valueName, true);
                // A stored value is returned only when it exists and the host check passes. A
                // missing value, or any value on a host where the check fails, falls through and
                // is overwritten with the default.
                if (value != null && CvHelper.IsInternalHost())
                {
                    return value;
                }

                Device.Registry.WriteValue(CloudLinksKey, valueName, defaultValue, true, RegistryValueType.STRING);
            }
            catch (Exception exception)
            {
                // Registry read or write failures only log a warning, so the caller still receives
                // the default instead of an exception.
                LogUtil.Logger.Warn(exception.Message);
            }

            return defaultValue;
        }
    }
}
