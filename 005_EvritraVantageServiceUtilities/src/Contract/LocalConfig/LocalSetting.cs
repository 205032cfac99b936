/*
 * Two serializable shapes for add-in settings: LocalSetting carries one component, key, value and
 * user entry, and LocalSettings a whole key-to-value map; the JsonProperty attributes fix the
 * lowercase wire names.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Contract.LocalConfig
{
    /// <summary>
    /// One add-in setting: a key's value for a component, per user.
    /// </summary>
    public class LocalSetting : Serialization<LocalSetting>
    {
        [JsonProperty("component")]
        public string Component { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("username")]
        public string UserName { get; set; }
    }

    public class LocalSettings : Serialization<LocalSettings>
    {
        /// <summary>
        /// Stays null unless the JSON or a caller sets it, so readers must check it before
        /// enumerating.
        /// </summary>
        [JsonProperty("allsettings")]
        public Dictionary<string, string> AllSettings { get; set; }
    }
}
