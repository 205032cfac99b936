/*
 * An XML-serializable list of front-end components: main apps as MainApp items under Entries, and
 * sub-apps as SubApp items under SubApps, each an AbRollOutComponent.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Xml.Serialization;

namespace Evritra.VantageService.ConfigService.Entity
{
    public class FrontEndSubscription : Serialization<FrontEndSubscription>
    {
        [XmlArray]
        [XmlArrayItem("MainApp")]
        public List<AbRollOutComponent> Entries { get; set; }

        [XmlArray("SubApps")]
        [XmlArrayItem("SubApp")]
        public List<AbRollOutComponent> SubApps { get; set; }
    }
}
