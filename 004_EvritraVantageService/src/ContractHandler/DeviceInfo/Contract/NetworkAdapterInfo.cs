/*
 * JSON contract for one network adapter's name and its current download and upload rates.
 */
using System;
using Newtonsoft.Json;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
    [JsonObject()]
    public sealed class NetworkAdapterInfo
    {
        double _downloadSpeedKBps = 0;
        [JsonProperty("name")] 
        public string Name { get; set; }

        [JsonProperty("downloadSpeedKBps")]
        public double DownloadSpeedKBps
        {
            get => _downloadSpeedKBps;
            // Math.Round uses round-half-to-even, so 12.3456 is stored as 12.35 and 0.125 as 0.12;
            // values read by Newtonsoft also pass through this setter.
            set => _downloadSpeedKBps = Math.Round(value, 2);
        }

        double _uploadSpeedKBps = 0;
        [JsonProperty("uploadSpeedKBps")]
        public double UploadSpeedKBps
        {
            get => _uploadSpeedKBps;
            set => _uploadSpeedKBps = Math.Round(value, 2);
        }
    }
}
