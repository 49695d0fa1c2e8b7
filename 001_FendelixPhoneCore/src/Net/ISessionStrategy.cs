/*
 * Delegates and contract for a session. A session opens, restarts and closes against an XMPP
 * domain and endpoint, optionally over TLS. It raises events when it starts with a server time,
 * ends, fails with an exception, or is redirected to another host and port.
 */
using System;
using System.Net;

namespace Fendelix.Phone.Core.Net
{
    public delegate void SessionStartedEventHandler(long servertime);
    public delegate void SessionEndedEventHandler();
    public delegate void SessionErrorEventHandler(Exception e);
    public delegate void SessionRedirectedEventHandler(string host, int port, bool useTls, long duration);
    
    public interface ISessionStrategy
    {
        event SessionStartedEventHandler OnSessionStarted;

        event SessionEndedEventHandler OnSessionEnded;

        event SessionErrorEventHandler OnSessionError;

        event SessionRedirectedEventHandler OnSessionRedirected;

        void Setup(StanzaController stanzaQueue);

        void Authorize(Credentials credentials);

        void OpenSession(string xmppDomain, EndPoint address, bool tls);

        void RestartSession(string xmppDomain, EndPoint address, bool tls);

        void CloseSession();

        bool IsSessionOpen { get; }
    }

}
