/*
 * Routes commands of this contract to the shared UpeAgent and wraps each result in a Response.
 * Each of the two handled commands blocks on the agent's async call through Result. A null
 * essential maps to GeneralError with an empty payload, and a non-null one maps to Success with
 * the essential's JSON. Any other command gets null.
 */
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Model;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe
{
    class UpeResponder
    {
        public const string Contract = "VantageService.UPE";

        /// <summary>
        /// Initializing this field creates the agent singleton, and with it the agent's constructor
        /// work and update loop, when this class is first initialized.
        /// </summary>
        private static readonly IUpeAgent UpeHelper = UpeAgent.Instance;

        private const string RegisterDevice = "RegisterDevice";
        private const string GetUpeEssiential = "GetUpeEssiential";
        private const string GetUpeBaseUrl = "GetUpeBaseUrl";

        public static Response HandleContract(string command, string payload)
        {
            switch (command)
            {
                case RegisterDevice:
                    return HandleRegisterDevice(payload);
                case GetUpeEssiential:
                    return HandleGetUpeEssiential();
            }
            return null;
        }

        private static Response HandleRegisterDevice(string payLoad)
        {
            Response response;
            // The deserialized essential goes to the agent as is. There a null essential, or one
            // matching the current essential, triggers a fresh registration.
            var upeEssential = UpeEssential.FromJson(payLoad);
            // Result blocks the calling thread until registration, including its network call, has
            // finished.
            var registerEssential = UpeHelper.HandleRegisterDeviceRequest(upeEssential).Result;
            if (registerEssential != null)
            {
                response = new Response
                {
                    ErrorCode = StatusCode.Success,
                    ErrorDesc = "success",
                    Payload = registerEssential.ToJson()
                };
            }
            else
            {
                response = new Response
                {
                    ErrorCode = StatusCode.GeneralError,
                    ErrorDesc = "Can't register device",
                    Payload = string.Empty
                };
            }
            return response;
        }

        private static Response HandleGetUpeEssiential()
        {
            Response response;
            // Blocks until the lookup finishes, which can include a full registration when no
            // usable key is held.
            UpeEssential upeEssential = UpeHelper.HandleGetUpeEssentialRequest().Result;
            if (upeEssential != null)
            {
                response = new Response
                {
                    ErrorCode = StatusCode.Success,
                    ErrorDesc = "success",
                    Payload = upeEssential.ToJson()
                };
            }
            else
            {
                response = new Response
                {
                    ErrorCode = StatusCode.GeneralError,
                    ErrorDesc = "Can't get upe essential",
                    Payload = string.Empty
                };
            }
            return response;
        }
    }
}
