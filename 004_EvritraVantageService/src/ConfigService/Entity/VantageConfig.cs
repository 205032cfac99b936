/*
 * Root of the XML config. It holds the service and add-in subscription, the front-end
 * subscription, and lists of Feature and Setting entries, and gets its serialization helpers from
 * the Serialization base.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Xml.Serialization;

namespace Evritra.VantageService.ConfigService.Entity
{
    public class VantageConfig : Serialization<VantageConfig>
    {
        public ServiceSubscription Subscription { get; set; }

        public FrontEndSubscription FrontEnd { get; set; }

        [XmlArray("Features")]
        [XmlArrayItem("Feature")]
        public List<Feature> Features { get; set; }

        [XmlArray("Settings")]
        [XmlArrayItem("Setting")]
        public List<Setting> Settings { get; set; }
    }
}
