using System;
using System.Linq;
using System.Xml;
using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
    /// <summary>
    /// A request to add a contact to our contact list
    /// </summary>
    public class AddContactByJidRequest : OutgoingXmppIq
    {
        private const string NS = "fendelix:iq:friend";

        public string Identifier { get { return m_Identifier; } }
        public Contact Contact { get { return m_Contact; } }

        private string m_Identifier;
        private Contact m_Contact;

        /// <summary>
        /// The id is written as the add element's jid attribute, giving &lt;query
        /// xmlns="fendelix:iq:friend"&gt;&lt;add jid="..."/&gt;&lt;/query&gt;.
        /// </summary>
        public AddContactByJidRequest(string id)
            : base("set")
        {
            m_Identifier = id;
        }

        public override void WriteInnerIq(XmlWriter writer)
        {
            // Start off write query
            writer.WriteStartElement("query", NS);
            // Write add tag
            writer.WriteStartElement("add");
            // Write the id of the contact we want to add
            writer.WriteAttributeString("jid", m_Identifier);
            // Close the add tag
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        public override void ParseInnerIq(XmlReader reader)
        {
            // The namespace is checked on query itself: the node after it may be the closing iq
            // (<query/>) or whitespace, which are in no namespace.
            reader.MoveToContent();
            if (!NS.Equals(reader.NamespaceURI))
                throw new XmlException(string.Format("XMLNS does not match {0}", NS));

            // ReadStartElement throws XmlException if the current content is not a query element,
            // and it consumes that element.
            reader.ReadStartElement("query");

            while (!("iq".Equals(reader.Name) && reader.NodeType == XmlNodeType.EndElement) && !reader.EOF)
            {
                if ("item".Equals(reader.Name))
                {
                    // Contact stays null if no item parses. With several items, the last one that
                    // parses wins.
                    var child = XmppCommon.ParseContact(reader, true);
                    if (child != null)
                    {
                        m_Contact = child;
                    }
                }
                reader.Read();
            }

            // Skip over the end element
            if ("iq".Equals(reader.Name))
            {
                reader.Skip();
            }
        }
    }
}
