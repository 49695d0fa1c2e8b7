using Fendelix.Phone.Core.Stanzas;

namespace Fendelix.Protocol
{
    /// <summary>
    /// The error codes every outgoing stanza may report, as the core numbers them in
    /// OutgoingXmppStanza. Request-specific codes (from 201 on) are not listed here.
    /// </summary>
    public enum StanzaErrorCode
    {
        Timeout = OutgoingXmppStanza.ERROR_CODE_STANZA_TIMEOUT,
        WebServiceFailure = OutgoingXmppStanza.ERROR_CODE_TEXT_ERROR_RESPONSE,
        Duplicate = OutgoingXmppStanza.ERROR_CODE_DUPLICATE
    }
}
