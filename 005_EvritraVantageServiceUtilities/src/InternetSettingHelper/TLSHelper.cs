using System.Net;

namespace Evritra.VantageService.Utilities.InternetSettingHelper
{
    public static class TLSHelper
    {
        /// <summary>
        /// Adds TLS 1.2 to the protocols this process's outgoing connections may use.
        /// </summary>
        public static void ForceEnableTLS1_2()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }
}
