using System;
using System.IO;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    /// <summary>
    /// JSON (Json.NET) and XML (XmlSerializer) forms of the deriving type.
    /// </summary>
    public class Serialization<T>
    {
        public static T FromJson(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static T FromXml(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public string ToIntentedJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        public string ToXml()
        {
            return XmlStringSerializer.Serialize(this, GetType());
        }
    }

    public static class SerializationExtensions
    {
        public static T FromJson<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }

    public static class SerializationReflect
    {
        public static string ToJson(object value, Type type)
        {
            return JsonConvert.SerializeObject(value, type, null);
        }
    }

    public static class XmlStringSerializer
    {
        public static string Serialize<T>(T value)
        {
            return Serialize(value, typeof(T));
        }

        internal static string Serialize(object value, Type type)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(type).Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}
