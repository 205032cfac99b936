/*
 * JSON contract describing the installed operating system: SKU, name, version, bitness, first-run
 * date, region, locale and an S mode flag. Every field except the flag is a string, so the
 * first-run date is neither parsed nor validated here.
 */
using Newtonsoft.Json;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
    [JsonObject()]
    public sealed class OperatingSystemInfo
    {
        [JsonProperty("sku")]
        public string Sku { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
        
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("bitness")]
        public string Bitness { get; set; }
        
        [JsonProperty("firstRunDate")]
        public string FirstRunDate { get; set; }

        [JsonProperty("geo")]
        public string Geo { get; set; }

        [JsonProperty("locale")]
        public string Locale { get; set; }

        /// <summary>
        /// The wire key is "isSmode" with a lower-case m; a payload without it parses as false.
        /// </summary>
        [JsonProperty("isSmode")]
        public bool IsSMode { get; set; }

        public static OperatingSystemInfo FromJson(string jsonPayload)
        {
            var model = JsonConvert.DeserializeObject<OperatingSystemInfo>(jsonPayload);
            return model;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
