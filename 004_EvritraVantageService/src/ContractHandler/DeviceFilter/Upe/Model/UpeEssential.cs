/*
 * Holds the device identity and API key data exchanged with the UPE service, serialized to JSON
 * through the Serialization base. The user ID, API key, device ID, client agent ID and URL base
 * reach JSON, while the time, its stamp, the nonce and the salt are ignored. Clone and Equal share
 * the same split: a shallow mode over the three settable JSON fields and an entire mode that adds
 * the time and the nonce.
 */
using Evritra.VantageService.Configurations;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Model
{
    public class UpeEssential : Serialization<UpeEssential>
    {
        private const string SaltPrefix = "UPE_SALT_BASE64_PART1";
        private const string ClientIdPrefix = "UPE_CLIENT_ID_BASE64_PART1";
        /// <summary>
        /// The T and Z are quoted literals, so the stamp is fixed-width: four-digit year, month,
        /// day, then T, 24-hour time with seconds, then Z.
        /// </summary>
        private const string DateTimeFormat = "yyyyMMdd'T'HHmmss'Z'";

        [JsonProperty(PropertyName = "anonUserId")]
        public string AnonUserId { get; set; }
        [JsonProperty(PropertyName = "apiKey")]
        public string ApiKey { get; set; }
        [JsonProperty(PropertyName = "deviceId")]
        public string DeviceId { get; set; }
        [JsonIgnore]
        public DateTime UtcTime { get; set; }
        /// <summary>
        /// Formats UtcTime as stored and does no time-zone conversion, so the stamp is only UTC if
        /// the assigned value is.
        /// </summary>
        [JsonIgnore]
        public string UtcTimeStamp => UtcTime.ToString(DateTimeFormat, new CultureInfo("en"));
        [JsonIgnore]
        public string Cnonce { get; set; }
        /// <summary>
        /// Both pieces are concatenated and decoded again on every read.
        /// </summary>
        [JsonIgnore]
        public string UpeSalt => Utils.DecodeBase64("utf-8", SaltPrefix + "UPE_SALT_BASE64_PART2");
        [JsonProperty(PropertyName = "clientAgentId")]
        public string ClientAgentId => Utils.DecodeBase64("utf-8", ClientIdPrefix + "UPE_CLIENT_ID_BASE64_PART2");
        [JsonProperty(PropertyName = "upeUrlBase")]
        public string UpeUrlBase { get { return CloudLinks.UpeUrlBase; } }

        public UpeEssential Clone(bool entire = false)
        {
            var upeEssential = new UpeEssential
            {
                AnonUserId = AnonUserId,
                ApiKey = ApiKey,
                DeviceId = DeviceId
            };
            // Without entire, the copy keeps the default UtcTime and a null Cnonce.
            if (entire)
            {
                upeEssential.UtcTime = UtcTime;
                upeEssential.Cnonce = Cnonce;
            }
            return upeEssential;
        }

        public bool Equal(UpeEssential other, bool entire = false)
        {
            var result = AnonUserId == other.AnonUserId &&
                   ApiKey == other.ApiKey &&
                   DeviceId == other.DeviceId;
            if (entire)
            {
                // Compares the formatted stamps rather than the DateTime values, so times that
                // differ by less than a second count as equal.
                result = result && UtcTimeStamp == other.UtcTimeStamp &&
                       Cnonce == other.Cnonce;
            }
            return result;
        }
    }
}
