/*
 * JSON contract for one physical disk: identity, bus, drive and disk type, total and available
 * size, and its partitions as nested Partition objects. FromJson parses the whole disk, partitions
 * included, and ToJson and ToString return the same text.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
    [JsonObject()]
    public sealed class PhysicalDisk
    {
        [JsonProperty("manufacturer")]
        public string Manufacturer { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        /// <summary>
        /// The wire key is all lower case, "serialnumber", unlike "serialNumber" in BiosInfo and
        /// MemoryInfo, and it is written out in this spelling.
        /// </summary>
        [JsonProperty("serialnumber")]
        public string Serialnumber { get; set; }

        [JsonProperty("busType")]
        public string BusType { get; set; }

        [JsonProperty("driveType")]
        public string DriveType { get; set; }

        [JsonProperty("diskType")]
        public string DiskType { get; set; }

        [JsonProperty("sizeInBytes")]
        public long SizeInBytes { get; set; }

        [JsonProperty("avaliableSize")]
        public long AvaliableSize { get; set; }

        [JsonProperty("partitions")]
        public IList<Partition> Partitions { get; set; }

        public static PhysicalDisk FromJson(string jsonPayload)
        {
            var model = JsonConvert.DeserializeObject<PhysicalDisk>(jsonPayload);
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
