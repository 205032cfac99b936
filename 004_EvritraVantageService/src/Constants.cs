/*
 * Package family name strings; UwpClientHelper treats running processes of the consumer and
 * commercial ones as connected clients.
 */
namespace Evritra.VantageService
{
    public class Constants
    {
        public static string ConsumerVantagePfn = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        public static string CommercialVantagePfn = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";
        public static string VantageBetaPfn = "E046963F.EvritraCompanionBeta_k1h2ywk1493x8";
    }
}
