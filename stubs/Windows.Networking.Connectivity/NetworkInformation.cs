// Stand-in for Windows' WinRT network API (Windows.Networking.Connectivity), which is not on this machine.
// Only the members that the TelneNor library calls, computed from System.Net.NetworkInformation here:
// no interface up (loopback aside) gives no profile; one up with a gateway gives InternetAccess, without one
// LocalAccess. NetworkStatusChanged follows NetworkChange.NetworkAddressChanged.
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Windows.Networking.Connectivity
{
    public enum NetworkConnectivityLevel
    {
        None = 0,
        LocalAccess = 1,
        ConstrainedInternetAccess = 2,
        InternetAccess = 3,
    }

    public delegate void NetworkStatusChangedEventHandler(object sender);

    public class ConnectionProfile
    {
        private readonly NetworkInterface[] interfaces;

        internal ConnectionProfile(NetworkInterface[] interfaces)
        {
            this.interfaces = interfaces;
        }

        public NetworkConnectivityLevel GetNetworkConnectivityLevel()
        {
            return interfaces.Any(i => i.GetIPProperties().GatewayAddresses.Count > 0)
                ? NetworkConnectivityLevel.InternetAccess
                : NetworkConnectivityLevel.LocalAccess;
        }
    }

    public static class NetworkInformation
    {
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            var up = NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ToArray();
            return up.Length == 0 ? null : new ConnectionProfile(up);
        }

        private static readonly Dictionary<NetworkStatusChangedEventHandler, NetworkAddressChangedEventHandler> handlers =
            new Dictionary<NetworkStatusChangedEventHandler, NetworkAddressChangedEventHandler>();

        public static event NetworkStatusChangedEventHandler NetworkStatusChanged
        {
            add
            {
                handlers[value] = (sender, e) => value(sender);
                NetworkChange.NetworkAddressChanged += handlers[value];
            }
            remove
            {
                if (handlers.TryGetValue(value, out var handler))
                {
                    NetworkChange.NetworkAddressChanged -= handler;
                    handlers.Remove(value);
                }
            }
        }
    }
}
