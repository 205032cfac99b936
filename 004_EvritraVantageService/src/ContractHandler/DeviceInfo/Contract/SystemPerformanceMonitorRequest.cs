/*
 * JSON request that carries the sampling interval for performance monitoring, parsed with
 * FromJson.
 */
using Newtonsoft.Json;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
    [JsonObject()]
    public sealed class SystemPerformanceMonitorRequest
    {
        /// <summary>
        /// 采集间隔（ms）
        /// </summary>
        [JsonProperty("intervalMs")]
        public int IntervalMs { get; set; }

        /// <summary>
        /// A payload without "intervalMs" gives 0, and no range is checked here, so zero or
        /// negative intervals reach the caller unchanged.
        /// </summary>
        public static SystemPerformanceMonitorRequest FromJson(string jsonPayload)
        {
            var model = JsonConvert.DeserializeObject<SystemPerformanceMonitorRequest>(jsonPayload);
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
