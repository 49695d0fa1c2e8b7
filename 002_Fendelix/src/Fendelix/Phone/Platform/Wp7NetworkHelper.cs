/*
 * Reports whether the phone currently has any network interface type other than None.
 */
using Microsoft.Phone.Net.NetworkInformation;

namespace Fendelix.Phone.Platform
{
    public class Wp7NetworkHelper
    {
        public static bool IsNetworkEnabled { get { return NetworkInterface.NetworkInterfaceType != NetworkInterfaceType.None; } }
    }
}
