/*
 * Event argument payloads that serialize as JSON for session, network and app package deployment
 * changes, each with an enum naming its trigger, plus the power trigger values.
 */
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    /// <summary>
    /// Windows' session change reasons (same values), then the service's own triggers.
    /// </summary>
    public enum SessionChangeTrigger
    {
        /// <summary>
        /// Starting at 1 makes the first nine members match Windows' own session change reason
        /// codes; LogonStateChanged and SelfSelectStateChanged follow those codes.
        /// </summary>
        ConsoleConnect = 1,
        ConsoleDisconnect,
        RemoteConnect,
        RemoteDisconnect,
        SessionLogon,
        SessionLogoff,
        SessionLock,
        SessionUnlock,
        SessionRemoteControl,
        LogonStateChanged,
        SelfSelectStateChanged
    }

    public class SessionChangeEventArgs : Serialization<SessionChangeEventArgs>
    {
        public SessionChangeTrigger Trigger { get; set; }

        public int SessionId { get; set; }
    }

    public enum NetworkChangeTrigger
    {
        /// <summary>
        /// With no explicit values these start at 0, so a new NetworkChangeEventArgs carries
        /// NetworkStatusChanged until Trigger is set.
        /// </summary>
        NetworkStatusChanged,
        NetworkAddressChanged
    }

    public class NetworkChangeEventArgs : Serialization<NetworkChangeEventArgs>
    {
        public bool IsConnected { get; set; }

        public NetworkChangeTrigger Trigger { get; set; }
    }

    public enum AppxDeploymentTrigger
    {
        Installed,
        Removed
    }

    public class AppxDeploymentEventArgs : Serialization<AppxDeploymentEventArgs>
    {
        public string User { get; set; }

        public AppxDeploymentTrigger Trigger { get; set; }

        public string AppxPfn { get; set; }

        public bool HasAllUserUninstalled { get; set; }
    }

    public enum PowerTrigger
    {
        EnterModernStandby,
        ExitModernStandby
    }
}
