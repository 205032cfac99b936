/*
 * Maps the service's cloud JSON settings for the event pump and addin lifecycle onto nested
 * Json.NET-bound classes, with a built-in default. Default is parsed from the embedded JSON
 * through the inherited FromJson.
 */
using System.Collections.Generic;

using Evritra.VantageService.Utilities.SerializeUtil;

using Newtonsoft.Json;

namespace Evritra.VantageService.ConfigService.Entity
{
    public class VantageServiceCloudConfig : Serialization<VantageServiceCloudConfig>
    {
        /// <summary>
        /// The embedded JSON uses single-quoted strings and a // comment, both of which Json.NET's
        /// reader accepts. Keys must match the JsonProperty names below, or the matching properties
        /// stay null.
        /// </summary>
        private const string DefaultSettings = @"{
  'event-pump': {
    'undelayed-session-change': {
      'allowed': [
        'IdeaNotebookAddin',
        'SmartInteractAddin',
        'EvritraGamingUserAddin',
        'EvritraGamingSystemAddin',
        'BatteryWidgetAddin',
        'EvritraBatteryGaugeAddin'
      ]
    },
    'process-monitor': {
      'allowed-image-names-lowercase': [
        'lenovovantage.exe',
        'chrome.exe',
        'msedge.exe',
        'firefox.exe',
        'lisssvc.exe'
      ]
    }
  },
  'addin-lifecycle': {
    'keep-alive': {
      'VantageCoreAddin': 'always',
      'EvritraGamingSystemAddin': 'always',
      'EvritraGamingUserAddin': 'always',
      'DeviceSettingsSystemAddin': 'always',
      'EvritraBoostAddin': 'onDemand',
      'EvritraBoostSystemAddin': 'onDemand',
      'SmartInteractAddin': 'onDemand',
      'MultimediaAddin': 'onDemand',
      'EvritraServiceBridgeAddin': 'onDemand',
      'ThinkSpectrumAddin': 'onDemand',
      'EvritraSystemUpdateAddin': 'onDemand',
      'EvritraDisplayAddin': 'onDemand',
      'SmartDisplayAddin': 'onDemand'
    },
    'idle-quota': 5,
    'idle-timeout': {
      'default': 8
        // 15.
    }
  }
}";

        public VantageServiceCloudConfig()
        {}

        /// <summary>
        /// Set once when the type initializes, so every read returns the same instance.
        /// </summary>
        [JsonIgnore]
        public static VantageServiceCloudConfig Default { get; } = FromJson(DefaultSettings);

        [JsonProperty("event-pump")]
        public EventPump EventPumpSettings { get; set; }
        
        [JsonProperty("addin-lifecycle")]
        public AddinLifecycle AddinLifecycleSettings { get; set; }
        
        public class EventPump
        {
            [JsonProperty("undelayed-session-change")]
            public UnDelayedSessionChange UndelayedSessionChangeSettings { get; set; }

            [JsonProperty("process-monitor")]
            public ProcessMonitor ProcessMonitorSettings { get; set; }

            public class ProcessMonitor
            {
                [JsonProperty("allowed-image-names-lowercase")]
                public string[] AllowedImageNamesLowerCase { get; set; }
            }

            public class UnDelayedSessionChange
            {
                [JsonProperty("allowed")] 
                public string[] AllowedAddins { get; set; }
            }
        }

        public class AddinLifecycle
        {
            /// <summary>
            /// Maps addin names to a keep-alive mode string; the default uses always and onDemand.
            /// </summary>
            [JsonProperty("keep-alive")]
            public Dictionary<string, string> KeepAliveSettings { get; set; }

            /// <summary>
            /// Nullable, so a config without idle-quota can be told apart from one set to zero.
            /// </summary>
            [JsonProperty("idle-quota")]
            public uint? IdleQuotaSettings { get; set; }
            
            /// <summary>
            /// Maps names to timeout values; the default holds only a default entry of 8.
            /// </summary>
            [JsonProperty("idle-timeout")]
            public Dictionary<string, uint> IdleTimeoutSettings { get; set; }
        }
    }
}
