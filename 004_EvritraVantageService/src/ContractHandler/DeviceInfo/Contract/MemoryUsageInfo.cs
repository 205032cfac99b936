/*
 * JSON contract for total and available memory, both carried as longs.
 */
using Newtonsoft.Json;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
    [JsonObject()]
    public sealed class MemoryUsageInfo
    {
        [JsonProperty("totalSizeInBytes")]
        public long TotalSizeInBytes { get; set; }

        /// <summary>
        /// The key "avaliableSize" is spelled as written here and is shared with Partition and
        /// PhysicalDisk; changing it breaks payloads that use it.
        /// </summary>
        [JsonProperty("avaliableSize")]
        public long AvaliableSize { get; set; }

        public static MemoryUsageInfo FromJson(string jsonPayload)
        {
            var model = JsonConvert.DeserializeObject<MemoryUsageInfo>(jsonPayload);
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
