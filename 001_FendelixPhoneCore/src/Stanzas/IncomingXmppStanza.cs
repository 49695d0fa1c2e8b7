/*
 * Abstract base for parsed incoming XMPP stanzas: a subclass fixes its kind through the
 * constructor, which StanzaType returns, and fills itself from an XmlReader.
 */
using System;
using System.Xml;

namespace Fendelix.Phone.Core.Stanzas
{
    public abstract class IncomingXmppStanza
    {
        public enum Type
        {
            ErrorMessage,
            ChatMessage,
            ReceiptMessage,
            UnidentifiedMessage,
        }

        private Type m_Type;

        public abstract void ParseIncomingStanza(XmlReader reader);

        public Type StanzaType { get { return m_Type; } }

        public IncomingXmppStanza(Type type)
        {
            m_Type = type;
        }
    }
}
