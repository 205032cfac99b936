/*
 * Tag list from the UPE service plus a last-update text, serialized through the Serialization
 * base.
 */
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Model
{
    public class UpeTagsModel : Serialization<UpeTagsModel>
    {
        public string[] Tags { get; set; }
        public string LastUpdate { get; set; }
    }
}
