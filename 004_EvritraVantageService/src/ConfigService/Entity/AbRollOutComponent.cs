/*
 * XML-bound rollout entry with a name, version choices, a RunAs mode and a forceRollback flag.
 * GetSubscription and GetFrontEnd key these entries by Name after their Applicable check.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

using Evritra.VantageService.Utilities.Addin;

namespace Evritra.VantageService.ConfigService.Entity
{
    public class AbRollOutComponent : FilterAble
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlArray("Choices")]
        [XmlArrayItem("Choice")] 
        public List<VersionChoice> Choices { get; set; }
        
        [XmlAttribute("runAs")]
        public RunAs RunAs { get; set; }
        
        [XmlAttribute("forceRollback")]
        public bool IsRollback { get; set; }
    }
}
