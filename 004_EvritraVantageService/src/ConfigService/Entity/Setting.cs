/*
 * A filterable config setting named by its key attribute, whose candidate values are Choice
 * elements under Choices.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evritra.VantageService.ConfigService.Entity
{
    public class Setting : FilterAble
    {
        [XmlAttribute("key")]
        public string Key { get; set; }

        [XmlArray("Choices")]
        [XmlArrayItem("Choice")]
        public List<SettingValue> Choices { get; set; }
    }
}
