/*
 * One setting choice: its text in a Value element and an integer percent attribute.
 */
using System.Xml.Serialization;

namespace Evritra.VantageService.ConfigService.Entity
{
    public class SettingValue:IRollAble
    {
        [XmlElement("Value")]
        public string Value { get; set; }

        [XmlAttribute(AttributeName = "percent")]
        public int Percent { get; set; }
    }
}
