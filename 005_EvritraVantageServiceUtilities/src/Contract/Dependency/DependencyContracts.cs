using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.Contract.Dependency
{
    /// <summary>
    /// The broker's state as the Dependency contract reports it to the companion app.
    /// </summary>
    public class ImcStatus : Serialization<ImcStatus>
    {
        public bool IsImcInstalled { get; set; }

        public bool IsImcRunning { get; set; }

        public bool IsImDriverRunning { get; set; }

        public string VantageSvcVersion { get; set; }
    }

    public class DependencyReadyResponse : Serialization<DependencyReadyResponse>
    {
        public bool IsReady { get; set; }

        public string InstalledSvcVersion { get; set; }
    }
}
