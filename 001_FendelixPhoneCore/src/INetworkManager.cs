/*
 * Contract for the network link: sending stanzas, routing incoming ones, server time, and events
 * for session opening, failed authorization, backoff, bad version and expected replies.
 * GroupManager sends each request here and learns of replies through the stanza's own state
 * events.
 */
using System;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Stanzas;

namespace Fendelix.Phone.Core
{
    public interface INetworkManager
    {
        event Action OnSessionOpened;

        event Action OnAuthorizationFailed;

        event Action<long> OnRequireBackoff;

        event Action<string, string> OnBadVersion;

        event Action OnServerTimeReceived;

        event Action<OutgoingXmppIq> OnOutgoingIqExpected;

        IncomingStanzaRouter StanzaRouter { get; }

        DateTime CurrentServerTime { get; }

        void SendStanza(OutgoingXmppStanza stanza);

        void Setup(ServerConfig server, ISessionStrategy sessionStrategy, Credentials credentials);

        void Authorize(Credentials credentials);

        void Teardown();

        void PrepareForBackground();
    }
}
