/*
 * The reply to a Request: a ResponseType, a progress percentage, an error code and description, a
 * payload, and optional per-side timings that callers add through SetPerformanceData.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Contract
{
    public enum ResponseType
    {
        /// <summary>
        /// Unspecified is 0, the value a Response carries until Type is set.
        /// </summary>
        Unspecified,
        Response,
        Progress,
        Updated,
        Final,
        DirectReturn
    }

    public class Response : Serialization<Response>
    {
        [JsonProperty("type")]
        public ResponseType Type { get; set; }

        [JsonProperty("percentage")]
        public int Percentage { get; set; }

        [JsonProperty("errorcode")]
        public int ErrorCode { get; set; }

        [JsonProperty("errordesc")]
        public string ErrorDesc { get; set; }

        [JsonProperty("payload")]
        public string Payload { get; set; }

        /// <summary>
        /// Milliseconds spent by each side that handled the call, by side.
        /// </summary>
        [JsonProperty("performance", NullValueHandling = NullValueHandling.Ignore)]
        private Dictionary<string, string> Performance { get; set; }

        public void SetPerformanceData(string key, string value)
        {
            // The map is created on first use, so a response with no timings keeps it null and,
            // through NullValueHandling.Ignore, leaves "performance" out of the JSON; a repeated
            // key overwrites the earlier value.
            Performance = Performance ?? new Dictionary<string, string>();
            Performance[key] = value;
        }
    }

    public static class StatusCode
    {
        public const int Success = 0;
        public const int GeneralError = 1;
    }
}
