/*
 * JSON contract for processor details, read with FromJson and written with ToJson or ToString,
 * which return identical text.
 */
using Newtonsoft.Json;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
    [JsonObject()]
    public sealed class CpuInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("vendor")]
        public string Vendor { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// The address width is carried as a string, not a number, so it must be parsed before any
        /// arithmetic.
        /// </summary>
        [JsonProperty("addressWidth")]
        public string AddressWidth { get; set; }

        public static CpuInfo FromJson(string jsonPayload)
        {
            var model = JsonConvert.DeserializeObject<CpuInfo>(jsonPayload);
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
