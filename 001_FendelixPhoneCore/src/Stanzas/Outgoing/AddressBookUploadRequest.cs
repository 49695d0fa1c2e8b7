/*
 * Builds an IQ set that uploads a full address book: WriteInnerIq writes the user's own email and
 * phone under my and every contact email and phone under contacts, flagging either block with d
 * set to 1 when asked. ParseInnerIq pulls a hit count out of the reply, which GetHits then
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
    public class AddressBookUploadRequest : OutgoingXmppIq
    {
        private const string NS = "fendelix:iq:matching";

        private string m_MyEmail;
        private string m_MyPhoneNumber;

        private IEnumerable<string> m_Emails;
        private IEnumerable<string> m_PhoneNumbers;

        private bool m_DeleteOldInfo;
        private bool m_DeleteOldAddressBook;

        /// <summary>
        /// Stays 0 unless ParseInnerIq finds a parsable hits count.
        /// </summary>
        private int m_Hits;
      
        public AddressBookUploadRequest(
                string myEmail, string myPhoneNumber, 
                IEnumerable<string> emails, IEnumerable<string> phoneNumbers, 
                bool deleteOldInfo, bool deleteOldAddressBook) 
            : base("set")
        {
            m_MyEmail = myEmail;
            m_MyPhoneNumber = myPhoneNumber;
            m_Emails = emails;
            m_PhoneNumbers = phoneNumbers;
            m_DeleteOldInfo = deleteOldInfo;
            m_DeleteOldAddressBook = deleteOldAddressBook;
        }

        public override void WriteInnerIq(XmlWriter writer)
        {
            writer.WriteStartElement("match", NS);
            writer.WriteStartElement("my");
            // Written straight after the start tag, because XmlWriter takes attributes only before
            // any child content; deleteOldInfo flags my and deleteOldAddressBook flags contacts.
            if (m_DeleteOldInfo)
            {
                writer.WriteAttributeString("d", "1");
            }
            if (m_MyEmail != null)
            {
                writer.WriteElementString("email",m_MyEmail);
            }
            if (m_MyPhoneNumber != null)
            {
                writer.WriteElementString("phone",m_MyPhoneNumber);
            }
            writer.WriteEndElement();	

            writer.WriteStartElement("contacts");
            if (m_DeleteOldAddressBook)
            {
                writer.WriteAttributeString("d", "1");
            }
            // Null lists are skipped, and emails always come before phone numbers.
            if (m_Emails != null)
            {
                foreach (string email in m_Emails)
                {
                    writer.WriteElementString("email",email);
                }
            }
            if (m_PhoneNumbers != null)
            {
                foreach (string phone in m_PhoneNumbers)
                {
                    writer.WriteElementString("phone",phone);
                }
            }
            writer.WriteEndElement();	
            writer.WriteEndElement();	
        }

        public override void ParseInnerIq(XmlReader reader)
        {
            // Throws XmlException if the current content node is not a match start tag.
            reader.ReadStartElement("match");

            // Scans node by node for the first hits element, checking the current node before
            // advancing; with no hits element the loop runs to the end of the reader.
            while (!reader.EOF)
            {
                if ("hits".Equals(reader.Name))
                {
                    try
                    {
                        // A missing, malformed or overflowing c value makes Int32.Parse throw; the
                        // catch swallows it so the count stays 0, and the loop stops either way.
                        m_Hits = Int32.Parse(reader.GetAttribute("c"));
                    } catch (Exception) {
                    }
                    break;
                }
                reader.Read();
            }
        }
        
        public int GetHits()
        {
            return m_Hits;
        }
    }
}
