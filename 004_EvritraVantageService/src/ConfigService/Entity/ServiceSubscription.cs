/*
 * An XML-serializable subscription listing services as Service items under Services and add-ins as
 * Addin items under Addins, each an AbRollOutComponent.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Xml.Serialization;

namespace Evritra.VantageService.ConfigService.Entity
{
    public class ServiceSubscription : Serialization<ServiceSubscription>
    {
        [XmlArray("Services")]
        [XmlArrayItem("Service")]
        public List<AbRollOutComponent> Services { get; set; }

        [XmlArray("Addins")]
        [XmlArrayItem("Addin")]
        public List<AbRollOutComponent> Addins { get; set; }
    }
}
