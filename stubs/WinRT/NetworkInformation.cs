// Stand-in for the WinRT connectivity types the suite calls (Windows.Networking.Connectivity):
// the state comes from this machine's interfaces, and their changes raise NetworkStatusChanged.
using System.Linq;
using System.Net.NetworkInformation;

namespace Windows.Networking.Connectivity
{
    public delegate void NetworkStatusChangedEventHandler(object sender);

    public enum NetworkConnectivityLevel
    {
        InternetAccess = 3
    }

    public static class NetworkInformation
    {
        static NetworkInformation()
        {
            NetworkChange.NetworkAddressChanged += (sender, e) => NetworkStatusChanged?.Invoke(null);
            NetworkChange.NetworkAvailabilityChanged += (sender, e) => NetworkStatusChanged?.Invoke(null);
        }

        public static event NetworkStatusChangedEventHandler NetworkStatusChanged;

        /// <summary>
        /// A profile while an interface other than loopback is up with a default gateway; null
        /// otherwise.
        /// </summary>
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            var connected = NetworkInterface.GetAllNetworkInterfaces().Any(adapter =>
                adapter.OperationalStatus == OperationalStatus.Up
                && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && adapter.GetIPProperties().GatewayAddresses.Any());
            return connected ? new ConnectionProfile() : null;
        }
    }

    public class ConnectionProfile
    {
        internal ConnectionProfile()
        {
        }

        public NetworkConnectivityLevel GetNetworkConnectivityLevel()
        {
            return NetworkConnectivityLevel.InternetAccess;
        }
    }
}
