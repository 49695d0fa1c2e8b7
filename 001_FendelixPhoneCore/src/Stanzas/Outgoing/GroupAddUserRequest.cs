/*
 * Builds a set IQ asking to add one contact to a group and maps the server's error reply to a
 * numeric code. WriteInnerIq emits a query in the group-admin namespace holding the group jid and
 * the contact. A successful reply is not read. ParseErrorIq checks the query namespace, then scans
 * forward to the first recognized error element and records its code, plus an error context for
 * some of them. IsDuplicate treats two requests as the same when group jid and contact both match.
 */
using System.Xml;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
    public class GroupAddUserRequest : OutgoingXmppIq
    {
        private const string NS = "fendelix:groups:admin";

        public const int ERROR_CODE_NOT_MEMBER = 201;
        public const int ERROR_CODE_GROUP_DELETED = 202;
        public const int ERROR_CODE_GROUP_FULL = 203;
        public const int ERROR_CODE_UNSUPPORTED_CLIENT = 204;
        public const int ERROR_CODE_ALREADY_IN_GROUP = 205;
        public const int ERROR_CODE_USER_BLOCKED = 207;

        private string m_GroupJid;
        private string m_InvitedContact;

        public string GroupJid
        {
            get
            {
                return m_GroupJid;
            }
        }

        public string InvitedContact
        {
            get
            {
                return m_InvitedContact;
            }
        }

        
        public GroupAddUserRequest(string groupJid, string invitedContact)
            : base("set")
        {
            this.m_GroupJid = groupJid;
            this.m_InvitedContact = invitedContact;
        }

        public override void WriteInnerIq(XmlWriter writer)
        {
            // Produces <query xmlns=NS><g jid=group><m>contact</m></g></query>.
            writer.WriteStartElement("query", NS);
            writer.WriteStartElement("g");
            writer.WriteAttributeString("jid", m_GroupJid);
            writer.WriteElementString("m", m_InvitedContact);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public override void ParseInnerIq(XmlReader reader)
        {

        }

        public override void ParseErrorIq(XmlReader reader)
        {
            // Skips whitespace and declarations so that the namespace check sees the query element
            // itself.
            reader.MoveToContent();
            if (!NS.Equals(reader.NamespaceURI))
            {
                throw new XmlException(string.Format("XMLNS does not match {0}", NS));
            }
            // ReadStartElement also requires the local name query, then moves onto its first
            // child.
            reader.ReadStartElement("query");
            
            // Stops at the first recognized element; if none appears before end of input,
            // m_ErrorCode keeps whatever value it already had.
            while (!reader.EOF)
            {
                if ("deleted".Equals(reader.Name))
                {
                    m_ErrorCode = ERROR_CODE_GROUP_DELETED;
                    return;
                }
                else if ("not-member".Equals(reader.Name))
                    {
                        m_ErrorCode = ERROR_CODE_NOT_MEMBER;
                        return;
                    }
                else if ("full".Equals(reader.Name))
                    {
                        m_ErrorCode = ERROR_CODE_GROUP_FULL;
                        return;
                    }
                else if("unsupported-client".Equals(reader.Name))
                    {
                        m_ErrorCode = ERROR_CODE_UNSUPPORTED_CLIENT;
                        // For this error and for conflict, the context is the invited contact
                        // rather than text from the reply.
                        m_ErrorContext = m_InvitedContact;
                        return;
                    }
                else if ("conflict".Equals(reader.Name))
                        {
                            m_ErrorCode = ERROR_CODE_ALREADY_IN_GROUP;
                            m_ErrorContext = m_InvitedContact;
                            return;
                        }
                else if ("invalid".Equals(reader.Name))
                {
                    m_ErrorCode = ERROR_CODE_TEXT_ERROR_RESPONSE;
                    // The server's free-text reason becomes the context, including any markup
                    // inside the element.
                    m_ErrorContext = reader.ReadInnerXml();
                    return;
                }
                else if ("user-blocked".Equals(reader.Name))
                {
                    m_ErrorCode = ERROR_CODE_USER_BLOCKED;
                    return;
                }
                else
                {
                    // Unrecognized nodes are skipped one at a time.
                    reader.Read();
                }
            }
        }

        public override bool IsDuplicate(OutgoingXmppStanza stanza)
        {
            GroupAddUserRequest otherAddUser = stanza as GroupAddUserRequest;
            // Comparisons use string.Equals, which is ordinal and case-sensitive, and a stanza of
            // any other type never matches.
            return otherAddUser != null && this.GroupJid.Equals(otherAddUser.GroupJid) && this.InvitedContact.Equals(otherAddUser.InvitedContact);
        }
    }
}
