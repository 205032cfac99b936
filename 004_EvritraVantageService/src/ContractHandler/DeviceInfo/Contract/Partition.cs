/*
 * JSON contract for one partition of a PhysicalDisk: drive letter, size and available space.
 */
using Newtonsoft.Json;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
    [JsonObject()]
    public sealed class Partition
    {
        /// <summary>
        /// Kept as a string; a missing key parses as null.
        /// </summary>
        [JsonProperty("driveLetter")]
        public string DriveLetter { get; set; }

        [JsonProperty("sizeInBytes")]
        public long SizeInBytes { get; set; }

        /// <summary>
        /// Both sizes are longs and parse as 0 when their keys are absent.
        /// </summary>
        [JsonProperty("avaliableSize")]
        public long AvaliableSize { get; set; }

        public static Partition FromJson(string jsonPayload)
        {
            var model = JsonConvert.DeserializeObject<Partition>(jsonPayload);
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
