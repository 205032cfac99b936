/*
 * JSON snapshot of live performance: CPU load, CPU frequency in GHz, GPU utilization, memory usage
 * and a rate per network adapter. The three double properties round to two decimals in their
 * setters, so both assigned values and parsed payloads carry at most two places; the nested
 * MemoryUsageInfo and the NetworkAdapterInfo list are serialized in the same call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
    [JsonObject()]
    public sealed class SystemPerformanceMetrics
    {
        double _cpuLoad = 0;
        [JsonProperty("cpuLoad")]
        public double CpuLoad
        {
            get => _cpuLoad;
            set => _cpuLoad = Math.Round(value, 2);
        }

        double _cpuGhz = 0;
        [JsonProperty("cpuGhz")]
        public double CpuGhz
        {
            get => _cpuGhz;
            // For example, 2.3456 GHz is stored as 2.35.
            set => _cpuGhz =  Math.Round(value, 2);
        }

        double _gpuUtilization = 0;
        [JsonProperty("gpuUtilization")]
        public double GpuUtilization
        {
            get => _gpuUtilization;
            set => _gpuUtilization = Math.Round(value, 2);
        }

        [JsonProperty("memoryUsage")]
        public MemoryUsageInfo MemoryUsage { get; set; }

        [JsonProperty("networkSpeed")]
        public IList<NetworkAdapterInfo> NetworkSpeed { get; set; }

        public static SystemPerformanceMetrics FromJson(string jsonPayload)
        {
            var model = JsonConvert.DeserializeObject<SystemPerformanceMetrics>(jsonPayload);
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
