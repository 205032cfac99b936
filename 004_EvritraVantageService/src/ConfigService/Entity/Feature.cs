/*
 * XML-bound feature flag whose Percent is the share of a 100-slot dice that turns it on.
 */
using System.Xml.Serialization;

namespace Evritra.VantageService.ConfigService.Entity
{
    public class Feature : FilterAble, IRollAble
    {
        [XmlAttribute("name")]
        public string Name { get; set; }
        [XmlAttribute(AttributeName = "percent")]
        public int Percent { get; set; }
    }
}
