// Stand-in for the broker's contract library (Evritra.ImController.Contracts): no contract of this
// version has a data-type mapping, so each lookup answers null and payloads pass through
// unchanged; and the registry DTOs the service answers Get-KeyChildren with.
using Newtonsoft.Json;

namespace Evritra.ImController.Contracts
{
    public static class ImcContractConverter
    {
        public static string GetRequestDataType(string contract, string command) => null;

        public static string GetResponseDataType(string contract, string command) => null;

        public static string GetIntermideatResponseDataType(string contract, string command, string data) => null;

        public static string ConvertJsonToXml(string dataType, string json) => json;

        public static string ConvertXmlToJson(string dataType, string xml) => xml;
    }
}

namespace Evritra.ImController.Contracts.Contracts.Registry
{
    public enum RegistryKind
    {
        Unknown
    }

    public class KeyChild
    {
        public string Name { get; set; }

        public RegistryKind Type { get; set; }

        public string Value { get; set; }
    }

    public class KeyList
    {
        public string Location { get; set; }

        public KeyChild[] KeyChildren { get; set; }
    }

    public class KeyChildrenRequest
    {
        public KeyList[] KeyList { get; set; }

        public static KeyChildrenRequest FromJson(string json) => JsonConvert.DeserializeObject<KeyChildrenRequest>(json);
    }

    public class KeyChildrenResponse
    {
        public KeyList[] KeyList { get; set; }

        public string ToJson() => JsonConvert.SerializeObject(this);
    }
}
