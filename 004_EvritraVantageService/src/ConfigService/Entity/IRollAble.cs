/*
 * Exposes an integer Percent, serialized as the XML attribute percent.
 */
using System.Xml.Serialization;

namespace Evritra.VantageService.ConfigService.Entity
{
    public interface IRollAble
    {
        [XmlAttribute(AttributeName = "percent")]
        int Percent { get; set; }
    }
}
