/*
 * Serializable shape of package metadata: a checksum attribute on the root plus an array of
 * assembly entries, each carrying a name and a hash as XML attributes.
 */
using System.Xml.Serialization;
using Evritra.VantageService.Addin;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.AutoUpdate.Updater
{
    public class PackageMetadata : Serialization<PackageMetadata>
    {
        public Assembly[] Assemblies { get; set; }

        [XmlAttribute("checksum")] public string CheckSum { get; set; }

        public class Assembly
        { 
            [XmlAttribute]
            public string Name { get; set; }

            [XmlAttribute]
            public string Hash { get; set; }
        }
    }
}
