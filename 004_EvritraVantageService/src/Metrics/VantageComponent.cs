/*
 * Name and version pair sent in telemetry component inventories, serialized with lowercase "name"
 * and "version" JSON keys.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Metrics
{
    public class VantageComponent : Serialization<VantageComponent>
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
