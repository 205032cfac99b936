/*
 * JSON contract for one memory module, with its type, size and serial number; ToJson and ToString
 * return the same text.
 */
using Newtonsoft.Json;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
    [JsonObject()]
    public sealed class MemoryInfo
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// A long, so sizes beyond 2 GiB fit; a missing key parses as 0.
        /// </summary>
        [JsonProperty("sizeInBytes")]
        public long SizeInBytes { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        public static MemoryInfo FromJson(string jsonPayload)
        {
            var model = JsonConvert.DeserializeObject<MemoryInfo>(jsonPayload);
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
