/*
 * Builds an IQ set that renames a group, written as query, then g with the group's jid and an n
 * element holding the new name. Error replies are parsed the same way as for leaving a group, but
 * this class overrides neither the timeout nor IsDuplicate.
 */
using System;
using System.Xml;
using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
    public  class GroupSetNameRequest : OutgoingXmppIq
    {
        private const string NS = "fendelix:groups:admin";

        /// <summary>
        /// These match the values of the corresponding codes in GroupLeaveRequest.
        /// </summary>
        public const int ERROR_CODE_NOT_MEMBER = 201;
        public const int ERROR_CODE_GROUP_DELETED = 202;
        
        private string m_GroupJid;
        public string GroupJid
        {
            get
            {
                return m_GroupJid;
            }
        }

        private string m_Name;
        public string Name
        {
            get
            {
                return m_Name;
            }
        }
      
        public GroupSetNameRequest(string groupJid, string name) : base("set")
        {
            m_GroupJid = groupJid;
            m_Name = name;
        }

        public override void WriteInnerIq(XmlWriter writer)
        {
			writer.WriteStartElement("query", NS);
            writer.WriteStartElement("g");
            writer.WriteAttributeString("jid",m_GroupJid);
            // WriteElementString writes an empty n element when the name is null or empty.
            writer.WriteElementString("n", m_Name);
            writer.WriteEndElement(); 
            writer.WriteEndElement();
        }

        public override void ParseInnerIq(XmlReader reader)
        {
		}

        public override void ParseErrorIq(XmlReader reader)
        {
            // A reply that is not in the groups admin namespace throws XmlException before any
            // node is read.
            reader.MoveToContent();
            if (!NS.Equals(reader.NamespaceURI))
            {
                throw new XmlException(String.Format("XMLNS does not match {0}", NS));
            }
            reader.ReadStartElement("query");
            // The first deleted, not-member or invalid node decides the error code; a reply with
            // none of them leaves the inherited code as it was.
            while (!reader.EOF)
            {
                if ("deleted".Equals(reader.Name))
                {
                    m_ErrorCode = ERROR_CODE_GROUP_DELETED;
                    return;
                } 
                if ("not-member".Equals(reader.Name))
                {
                    m_ErrorCode = ERROR_CODE_NOT_MEMBER;
                    return;
                }
                if ("invalid".Equals(reader.Name))
                {
                    m_ErrorCode = ERROR_CODE_TEXT_ERROR_RESPONSE;
                    // The invalid element's inner markup becomes the error context.
                    m_ErrorContext = reader.ReadInnerXml();
                    return;
                }
                reader.Read();
            }
        }
    }
}
