using System.Xml.Serialization;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.Addin
{
    /// <summary>
    /// The account an add-in's host runs as.
    /// </summary>
    public enum RunAs
    {
        User,
        System,
        LocalService
    }

    /// <summary>
    /// A component the service installs and updates: its package file, version and sums.
    /// </summary>
    public class UpdateComponent
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public string File { get; set; }

        public string Hash { get; set; }

        public string ManifestHash { get; set; }

        public bool IsRollback { get; set; }
    }

    /// <summary>
    /// An add-in as its signed AddinManifest.xml describes it: how its host runs, the contracts it
    /// serves and the events it subscribes to.
    /// </summary>
    public class AddinManifest : UpdateComponent
    {
        public RunAs RunAs { get; set; }

        /// <summary>
        /// An elevated add-in is one that does not run as the user.
        /// </summary>
        [XmlIgnore]
        public bool IsElevatedAddin => RunAs != RunAs.User;

        public bool Interactive { get; set; }

        public AddinContract[] Contracts { get; set; }

        public EventSubscription[] EventSubscriptions { get; set; }

        public EventSubscription[] EventUnSubscriptions { get; set; }

        public static AddinManifest FromXml(string xml)
        {
            return Serialization<AddinManifest>.FromXml(xml);
        }
    }

    [XmlType("Contract")]
    public class AddinContract
    {
        [XmlAttribute]
        public string Name { get; set; }
    }
}
