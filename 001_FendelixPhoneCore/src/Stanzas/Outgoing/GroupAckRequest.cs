using System;
using System.Xml;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
    /// <summary>
    /// Tells the server that this client has taken in a group it was asked to acknowledge
    /// (ack-needed="1" on the group).
    /// </summary>
    public class GroupAckRequest : OutgoingXmppIq
    {
        private const string NS = "fendelix:groups:admin";

        private string m_GroupJid;
        public string GroupJid
        {
            get
            {
                return m_GroupJid;
            }
        }

        public GroupAckRequest(string groupJid) : base("set")
        {
            m_GroupJid = groupJid;
        }

        public override void WriteInnerIq(XmlWriter writer)
        {
            // Produces query(NS) > g[jid=group] > ack.
            writer.WriteStartElement("query", NS);
            writer.WriteStartElement("g");
            writer.WriteAttributeString("jid", m_GroupJid);
            writer.WriteStartElement("ack");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public override void ParseInnerIq(XmlReader reader)
        {
        }

        /// <summary>
        /// The ack is sent on every update of a group while its flag is set, so a queued ack for
        /// the same group makes a new one redundant.
        /// </summary>
        public override bool IsDuplicate(OutgoingXmppStanza stanza)
        {
            GroupAckRequest r = stanza as GroupAckRequest;
            if (r == null)
            {
                return false;
            }
            return GroupJid.Equals(r.GroupJid);
        }
    }
}
