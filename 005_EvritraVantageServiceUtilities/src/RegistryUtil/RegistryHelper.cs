using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.RegistryUtil
{
    public enum RegistryValueType
    {
        STRING = RegistryValueKind.String,
        DWord = RegistryValueKind.DWord,
        QWord = RegistryValueKind.QWord
    }

    /// <summary>
    /// Reads and writes values by full key path ("HKLM\..." or "HKEY_LOCAL_MACHINE\...", likewise
    /// for HKCU). With use64BitView the path is taken as written in the 64-bit view, so a path
    /// that spells out WOW6432Node reaches the 32-bit keys; otherwise the process's own view
    /// applies. Values come back as text.
    /// </summary>
    public class RegistryHelper
    {
        private static readonly Dictionary<string, RegistryHive> Hives =
            new Dictionary<string, RegistryHive>(StringComparer.OrdinalIgnoreCase)
            {
                ["HKLM"] = RegistryHive.LocalMachine,
                ["HKEY_LOCAL_MACHINE"] = RegistryHive.LocalMachine,
                ["HKCU"] = RegistryHive.CurrentUser,
                ["HKEY_CURRENT_USER"] = RegistryHive.CurrentUser,
            };

        /// <summary>
        /// Null when the key or the value is absent.
        /// </summary>
        public string QueryValue(string keyPath, string valueName, bool use64BitView = false)
        {
            using (var key = OpenKey(keyPath, use64BitView, false))
            {
                return ToText(key?.GetValue(valueName));
            }
        }

        /// <summary>
        /// The key's values by name; null when the key is absent.
        /// </summary>
        public Dictionary<string, string> QueryAll(string keyPath, bool use64BitView = false)
        {
            using (var key = OpenKey(keyPath, use64BitView, false))
            {
                return key?.GetValueNames().ToDictionary(name => name, name => ToText(key.GetValue(name)));
            }
        }

        /// <summary>
        /// The names of the key's subkeys; null when the key is absent.
        /// </summary>
        public IEnumerable<string> QuerySubKeys(string keyPath, bool use64BitView = false)
        {
            using (var key = OpenKey(keyPath, use64BitView, false))
            {
                return key?.GetSubKeyNames();
            }
        }

        /// <summary>
        /// Creates the key as needed; false when the write fails.
        /// </summary>
        public bool WriteValue(string keyPath, string valueName, object value, bool use64BitView = false,
            RegistryValueType valueType = RegistryValueType.STRING)
        {
            try
            {
                using (var baseKey = OpenBaseKey(keyPath, use64BitView, out var subPath))
                using (var key = baseKey.CreateSubKey(subPath))
                {
                    key.SetValue(valueName, value, (RegistryValueKind)valueType);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Write " + keyPath + "\\" + valueName + " failed. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// An absent key or value is left as it is.
        /// </summary>
        public void DeleteValue(string keyPath, string valueName, bool use64BitView = false)
        {
            using (var key = OpenKey(keyPath, use64BitView, true))
            {
                key?.DeleteValue(valueName, false);
            }
        }

        private static RegistryKey OpenKey(string keyPath, bool use64BitView, bool writable)
        {
            using (var baseKey = OpenBaseKey(keyPath, use64BitView, out var subPath))
            {
                return baseKey.OpenSubKey(subPath, writable);
            }
        }

        private static RegistryKey OpenBaseKey(string keyPath, bool use64BitView, out string subPath)
        {
            var separator = keyPath.IndexOf('\\');
            var hiveName = separator < 0 ? keyPath : keyPath.Substring(0, separator);
            subPath = separator < 0 ? string.Empty : keyPath.Substring(separator + 1);
            if (!Hives.TryGetValue(hiveName, out var hive))
            {
                throw new ArgumentException("Unknown registry hive " + hiveName, nameof(keyPath));
            }
            return RegistryKey.OpenBaseKey(hive, use64BitView ? RegistryView.Registry64 : RegistryView.Default);
        }

        private static string ToText(object value)
        {
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
