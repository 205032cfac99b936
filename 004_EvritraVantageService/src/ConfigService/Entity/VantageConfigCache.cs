/*
 * Stored roll results: Feature and Settings have the shapes that the two UpdateRoll methods change
 * in place, beside string maps for Subscription and MicroFrontEnd, an ETag and a Cache string.
 */
using System.Collections.Generic;

using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ConfigService.Entity
{
    public class VantageConfigCache : Serialization<VantageConfigCache>
    {
        public Dictionary<string,string> Subscription { get; set; }
        public Dictionary<string,string> MicroFrontEnd { get; set; }
        public Dictionary<string,bool> Feature { get; set; }
        public Dictionary<string,string> Settings { get; set; }
        public string ETag { get; set; }
        public string Cache { get; set; }
    }
}
