using System.Threading.Tasks;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Model;
using Newtonsoft.Json;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe
{
    /// <summary>
    /// Handles device registration and essential-data requests for one upe.
    /// </summary>
    internal interface IUpeAgent
    {
        /// <summary>
        /// The tags that current upe needs to provide
        /// </summary>
        string[] Tags { get; }
        
        Task<UpeEssential> HandleRegisterDeviceRequest(UpeEssential upeEssential);
        
        Task<UpeEssential> HandleGetUpeEssentialRequest();
    }
}
