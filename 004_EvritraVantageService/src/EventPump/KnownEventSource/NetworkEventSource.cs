/*
 * Reports network changes as NetworkChangeEvent events. Start hooks both the .NET address-change
 * notification and the WinRT status-change notification. Each callback builds a payload with its
 * own trigger and a fresh internet-connectivity check, then hands it to EventPump. Stop removes
 * the same handlers; since Start adds them again on each call, calling Start twice without Stop
 * would deliver each change twice.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.WindowsRuntime;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using NetworkChangeEventArgs = Evritra.VantageService.Utilities.EventHub.EventArgs.NetworkChangeEventArgs;
using WinrtNetworkInformation = Windows.Networking.Connectivity.NetworkInformation;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    internal class NetworkEventSource : IKnownEventSource
    {
        private static readonly Lazy<NetworkEventSource> InstanceLazy
            = new Lazy<NetworkEventSource>(() => new NetworkEventSource());

        private NetworkEventSource()
        {
        }

        public static NetworkEventSource Instance => InstanceLazy.Value;

        public void Start()
        {
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            WinrtNetworkInformation.NetworkStatusChanged += OnNetworkStatusChanged;
        }

        public void Stop()
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            WinrtNetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
        }

        private void OnNetworkStatusChanged(object sender)
        {
            FireNetworkEvent(NetworkChangeTrigger.NetworkStatusChanged);
        }

        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            FireNetworkEvent(NetworkChangeTrigger.NetworkAddressChanged);
        }

        /// <summary>
        /// Connectivity is read when the notification arrives, not taken from the notification
        /// itself. Any failure while building or firing is logged with the trigger and swallowed,
        /// so it does not leave this handler.
        /// </summary>
        private void FireNetworkEvent(NetworkChangeTrigger trigger)
        {
            try
            {
                var eventArg = new NetworkChangeEventArgs()
                {
                    IsConnected = IsConnectedToInternet(),
                    Trigger = trigger
                };

                var e = new Event()
                {
                    Name = KnownEvents.NetworkChangeEvent.ToString(),
                    EventArgs = eventArg.ToJson()
                };
                EventPump.Instance.FireEvent(e);
            }
            catch (Exception err)
            {
                LogUtil.Logger.Error($"FireNetworkFail, {trigger} errorMessage:{err.Message}");
            }
        }

        /// <summary>
        /// Only InternetAccess counts as connected. A null profile makes the comparison false, as
        /// does any lower connectivity level such as LocalAccess or ConstrainedInternetAccess.
        /// </summary>
        private bool IsConnectedToInternet()
        {
            var profile = WinrtNetworkInformation.GetInternetConnectionProfile();
            return profile?.GetNetworkConnectivityLevel() ==
                   Windows.Networking.Connectivity.NetworkConnectivityLevel.InternetAccess;
        }
    }
}
