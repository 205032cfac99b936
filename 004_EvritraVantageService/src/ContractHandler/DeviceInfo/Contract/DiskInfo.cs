/*
 * JSON wrapper holding the list of PhysicalDisk entries under the key "disks"; the nested disks
 * and their partitions are serialized and parsed together in one call.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
    [JsonObject()]
    public sealed class DiskInfo
    {
        /// <summary>
        /// Null when the payload has no "disks" key.
        /// </summary>
        [JsonProperty("disks")]
        public IList<PhysicalDisk> Disks { get; set; }

        public static DiskInfo FromJson(string jsonPayload)
        {
            var model = JsonConvert.DeserializeObject<DiskInfo>(jsonPayload);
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
