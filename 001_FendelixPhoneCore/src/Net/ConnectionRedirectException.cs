using System;

namespace Fendelix.Phone.Core.Net
{
    /// <summary>
    /// The server asked the client to connect to another host and port, with or without TLS. Ttl
    /// is how long, in seconds, the server says the redirect holds.
    /// </summary>
    public class ConnectionRedirectException : InvalidOperationException
    {
        private readonly string m_Host;
        private readonly int m_Port;
        private readonly long m_Ttl;
        private readonly bool m_UseTls;

        public string Host
        {
            get
            {
                return m_Host;
            }
        }

        public int Port
        {
            get
            {
                return m_Port;
            }
        }

        public long Ttl
        {
            get
            {
                return m_Ttl;
            }
        }

        public bool UseTls
        {
            get
            {
                return m_UseTls;
            }
        }

        public ConnectionRedirectException(string host, int port, long ttl, bool useTls)
        {
            m_Host = host;
            m_Port = port;
            m_Ttl = ttl;
            m_UseTls = useTls;
        }
    }
}
