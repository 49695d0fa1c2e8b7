using System.Collections.Generic;

namespace Fendelix.Phone.Core.Datatypes
{
    /// <summary>
    /// Identifies this device to the server. DeviceId is sent at registration, Resource is the
    /// resource part of the user's jid, and each Extras entry is sent at registration as an
    /// element named by its key.
    /// </summary>
    public class DeviceIdentifier
    {
        public string DeviceId { get; private set; }
        public string Resource { get; private set; }
        public IDictionary<string, string> Extras { get; private set; }

        public DeviceIdentifier(string deviceId, string resource)
        {
            DeviceId = deviceId;
            Resource = resource;
            Extras = new Dictionary<string, string>();
        }
    }
}
