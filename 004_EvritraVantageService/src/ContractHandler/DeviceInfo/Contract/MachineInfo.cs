/*
 * JSON contract that bundles device identity with nested BiosInfo, CpuInfo, OperatingSystemInfo
 * and a list of MemoryInfo, so one FromJson or ToJson call handles the whole tree.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
    [JsonObject()]
    public sealed class MachineInfo
    {
        [JsonProperty("isGaming")]
        public bool IsGaming { get; set; }

        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("bios")]
        public BiosInfo Bios { get; set; }

        [JsonProperty("cpu")]
        public CpuInfo Cpu { get; set; }
        
        [JsonProperty("os")]
        public OperatingSystemInfo Os { get; set; }

        /// <summary>
        /// The wire key is "memorys" while the property is Memories; the key must stay as written
        /// for existing payloads to parse into this list.
        /// </summary>
        [JsonProperty("memorys")]
        public IList<MemoryInfo> Memories { get; set; }

        public static MachineInfo FromJson(string jsonPayload)
        {
            var model = JsonConvert.DeserializeObject<MachineInfo>(jsonPayload);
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
