// Stand-in for the phone's Microsoft.Phone.Net.NetworkInformation (Windows Phone 7.1): the
// Socket.GetCurrentNetworkInterface() extension, NetworkInterfaceInfo, its type enums and
// NetworkException. The answer comes from this machine's interface that the socket's local
// address belongs to: a Wi-Fi interface is reported as Wireless80211/WiFi, any other one
// (loopback included) as the phone's link through the computer, Ethernet/Desktop_PassThru.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum NetworkInterfaceType
    {
        Ethernet,
        Wireless80211
    }

    public enum NetworkInterfaceSubType
    {
        Desktop_PassThru,
        WiFi
    }

    public sealed class NetworkInterfaceInfo
    {
        internal NetworkInterfaceInfo(NetworkInterfaceType interfaceType, NetworkInterfaceSubType interfaceSubtype)
        {
            InterfaceType = interfaceType;
            InterfaceSubtype = interfaceSubtype;
        }

        public NetworkInterfaceType InterfaceType { get; private set; }

        public NetworkInterfaceSubType InterfaceSubtype { get; private set; }
    }

    public class NetworkException : Exception
    {
        public NetworkException(string message)
            : base(message)
        {
        }
    }

    public static class SocketExtensions
    {
        /// <summary>Throws NetworkException when the socket has no local address on any interface.</summary>
        public static NetworkInterfaceInfo GetCurrentNetworkInterface(this Socket socket)
        {
            var local = socket.LocalEndPoint as IPEndPoint;
            if (local == null)
            {
                throw new NetworkException("The socket is not bound to a network interface.");
            }
            IPAddress address = local.Address.IsIPv4MappedToIPv6 ? local.Address.MapToIPv4() : local.Address;
            var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(address)));
            if (nic == null)
            {
                throw new NetworkException("No network interface has the address " + address);
            }
            return nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211
                ? new NetworkInterfaceInfo(NetworkInterfaceType.Wireless80211, NetworkInterfaceSubType.WiFi)
                : new NetworkInterfaceInfo(NetworkInterfaceType.Ethernet, NetworkInterfaceSubType.Desktop_PassThru);
        }
    }
}
