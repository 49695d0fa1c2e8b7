/*
 * Builds a "set" IQ that asks the server to block one contact, written as
 * query(fendelix:iq:friend) > block[jid]. The reply body is ignored, and a request is treated as a
 * duplicate of another block request for the same jid.
 */
using System;
using System.Xml;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
    public class BlockContactRequest : OutgoingXmppIq
    {
        private const string NS = "fendelix:iq:friend";

        private string m_Jid;
        public string Jid
        {
            get
            {
                return m_Jid;
            }
        }
      
        public BlockContactRequest(string jid) : base("set")
        {
            m_Jid = jid;
        }

        public override void WriteInnerIq(XmlWriter writer)
        {
			writer.WriteStartElement("query", NS);
            writer.WriteStartElement("block");
            writer.WriteAttributeString("jid",m_Jid);
            writer.WriteEndElement();
            writer.WriteEndElement();   
        }

        public override void ParseInnerIq(XmlReader reader)
        {
		}

        /// <summary>
        /// A stanza of any other type is never a duplicate; two block requests match only when
        /// their jids are equal under ordinal, case-sensitive string comparison.
        /// </summary>
        public override bool IsDuplicate(OutgoingXmppStanza stanza)
        {
            BlockContactRequest c = stanza as BlockContactRequest;
            if (c == null)
            {
                return false;
            }
            return Jid.Equals(c.Jid);
        }
    }
}
