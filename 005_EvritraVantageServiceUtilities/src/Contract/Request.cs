using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Contract
{
    /// <summary>
    /// A call to a contract's command. The service sets CallerPid from the pipe, not the message.
    /// </summary>
    public class Request : Serialization<Request>
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("callerpid")]
        public uint CallerPid { get; set; }

        [JsonProperty("contract")]
        public string Contract { get; set; }

        [JsonProperty("command")]
        public string Command { get; set; }

        [JsonProperty("payload")]
        public string Payload { get; set; }
    }
}
