/*
 * Sends an empty query get and collects suggested contacts from the reply: each item element is
 * handed to XmppCommon.ParseContact, and every non-null result is appended to SuggestedContacts.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
    public class SocialGraphMatchingRequest : OutgoingXmppIq
    {
        private const string NS = "fendelix:iq:friend:suggest";

        private List<Contact> m_SuggestedContacts = new List<Contact>();
        public List<Contact> SuggestedContacts
        {
            get
            {
                return m_SuggestedContacts;
            }
        }
      
        public SocialGraphMatchingRequest() : base("get")
        {
            // Thirty seconds, three times the ten set for leaving a group.
            m_Timeout = TimeSpan.FromSeconds(30.0);
        }

        public override void WriteInnerIq(XmlWriter writer)
        {
			writer.WriteStartElement("query", NS);
			writer.WriteEndElement();
        }

        public override void ParseInnerIq(XmlReader reader)
        {
            reader.MoveToContent();
            // A reply in another namespace is ignored without error, leaving the list empty.
            if (!NS.Equals(reader.NamespaceURI))
            {
                return;
            }
            reader.ReadStartElement("query");
            // The list is never cleared, so parsing a second reply appends to the first.
            while (!(reader.NodeType == XmlNodeType.EndElement && "query".Equals(reader.Name)) && !reader.EOF)
            {
                if ("item".Equals(reader.Name))
                {
                    Contact c = XmppCommon.ParseContact(reader, false);
                    if (c != null)
                    {
                        m_SuggestedContacts.Add(c);
                    }
                }
                reader.Read();
            }
		}
    }
}
