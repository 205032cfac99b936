/*
 * JSON contract for firmware and machine identity data, serialized with Newtonsoft.Json under the
 * camelCase names in its JsonProperty attributes. FromJson parses a payload into a new instance,
 * and ToJson and ToString both produce the same serialized text, so either can be used to send it.
 * Every field is a string, so dates and versions pass through unparsed.
 */
using Newtonsoft.Json;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
    [JsonObject()]
    public sealed class BiosInfo
    {
        [JsonProperty("manufacturer")]
        public string Manufacturer { get; set; }

        [JsonProperty("biosVersion")]
        public string BiosVersion { get; set; }

        [JsonProperty("biosDate")]
        public string BiosDate { get; set; }

        [JsonProperty("ecVersion")]
        public string EcVersion { get; set; }

        [JsonProperty("family")]
        public string Family { get; set; }

        [JsonProperty("sku")]
        public string Sku { get; set; }

        [JsonProperty("enclosureType")]
        public string EnclosureType { get; set; }

        [JsonProperty("mtm")]
        public string Mtm { get; set; }

        [JsonProperty("mt")]
        public string Mt { get; set; }

        [JsonProperty("brand")]
        public string Brand { get; set; }

        [JsonProperty("subBrand")]
        public string SubBrand { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Keys absent from the payload leave the matching properties null.
        /// </summary>
        public static BiosInfo FromJson(string jsonPayload)
        {
            var model = JsonConvert.DeserializeObject<BiosInfo>(jsonPayload);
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
