/*
 * Loads the service's machine policy values under HKEY_LOCAL_MACHINE once, when the class is first
 * used, and returns the value for a key, or null when the key or the whole map is missing.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.DeviceInformation;

namespace Evritra.VantageService.ADPolicy
{
    internal static class PolicyAgent
    {
        private static Dictionary<string, string> Policies { get; } =
            Device.Registry.QueryAll("HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Evritra\\VantageService", true);

        public static string GetSetting(string key)
        {
            if (Policies != null && Policies.ContainsKey(key))
                return Policies[key];
            return null;
        }
    }
}
