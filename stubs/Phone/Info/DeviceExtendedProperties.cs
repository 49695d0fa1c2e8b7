// Stand-in for the phone's Microsoft.Phone.Info.DeviceExtendedProperties (Windows Phone 7.1),
// GetValue only, for the one property the app reads: "DeviceUniqueId", the phone's 20-byte id.
// Here it is the SHA-1 of this machine's name and the app store's folder
// (IsolatedStorageFile.RootFolder), so it stays the same for one store on one machine and differs
// between stores, as between phones. Another name throws ArgumentOutOfRangeException.
using System;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        public static object GetValue(string propertyName)
        {
            if (propertyName != "DeviceUniqueId")
            {
                throw new ArgumentOutOfRangeException("propertyName", propertyName, "Unknown device property.");
            }
            return SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + IsolatedStorageFile.RootFolder));
        }
    }
}
