using System.Xml;
using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
    /// <summary>
    /// A "set" IQ creating a group from a one-on-one chat plus one invited contact. The reply
    /// carries the new group as a &lt;g&gt; item, read like a roster group.
    /// </summary>
    public class GroupCreationRequest : OutgoingXmppIq
    {
        private const string NS = "fendelix:groups:admin";

        public const int ERROR_CODE_UNSUPPORTED_CLIENT = 204;
        public const int ERROR_CODE_USER_BLOCKED = 207;

        private string m_GroupName;
        private string m_CurrentChatContact;
        private string m_InvitedContact;
        private Contact m_Group;

        /// <summary>
        /// The group from the reply, or null when the reply carried none.
        /// </summary>
        public Contact Group
        {
            get
            {
                return m_Group;
            }
        }

        public string GroupJid
        {
            get
            {
                return m_Group != null ? m_Group.Identifier : null;
            }
        }

        /// <summary>
        /// A null name leaves the naming to the server.
        /// </summary>
        public GroupCreationRequest(string groupName, string currentChatContact, string invitedContact)
            : base("set")
        {
            m_GroupName = groupName;
            m_CurrentChatContact = currentChatContact;
            m_InvitedContact = invitedContact;
        }

        public override void WriteInnerIq(XmlWriter writer)
        {
            // Produces query(NS) > g > [n(name)] m(current chat) m(invited). The g has no jid: the
            // server picks one.
            writer.WriteStartElement("query", NS);
            writer.WriteStartElement("g");
            if (m_GroupName != null)
            {
                writer.WriteElementString("n", m_GroupName);
            }
            writer.WriteElementString("m", m_CurrentChatContact);
            writer.WriteElementString("m", m_InvitedContact);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects query(NS) > g[jid] with n and m children; the group is taken into the roster.
        /// </summary>
        public override void ParseInnerIq(XmlReader reader)
        {
            if (!"query".Equals(reader.Name))
            {
                throw new XmlException(string.Format("Expected query got {0}", reader.Name));
            }
            if (!NS.Equals(reader.NamespaceURI))
            {
                throw new XmlException(string.Format("XMLNS does not match {0}", NS));
            }

            while (!reader.EOF)
            {
                if ("g".Equals(reader.Name) && reader.NodeType == XmlNodeType.Element)
                {
                    m_Group = XmppCommon.ParseGroup(reader, true);
                    return;
                }
                reader.Read();
            }
        }

        /// <summary>
        /// Same wrapper as the other group admin requests: query(NS) > condition. For an
        /// unsupported client the context is the contact named by the condition's jid, or the
        /// invited contact when it names none.
        /// </summary>
        public override void ParseErrorIq(XmlReader reader)
        {
            reader.MoveToContent();
            if (!NS.Equals(reader.NamespaceURI))
            {
                throw new XmlException(string.Format("XMLNS does not match {0}", NS));
            }
            reader.ReadStartElement("query");

            while (!reader.EOF)
            {
                if ("unsupported-client".Equals(reader.Name))
                {
                    m_ErrorCode = ERROR_CODE_UNSUPPORTED_CLIENT;
                    string jid = reader.GetAttribute("jid");
                    m_ErrorContext = jid != null ? jid : m_InvitedContact;
                    return;
                }
                else if ("user-blocked".Equals(reader.Name))
                {
                    m_ErrorCode = ERROR_CODE_USER_BLOCKED;
                    return;
                }
                else if ("invalid".Equals(reader.Name))
                {
                    m_ErrorCode = ERROR_CODE_TEXT_ERROR_RESPONSE;
                    m_ErrorContext = reader.ReadInnerXml();
                    return;
                }
                else
                {
                    reader.Read();
                }
            }
        }
    }
}
