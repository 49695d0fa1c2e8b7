/*
 * Builds an IQ set that reports address-book changes: WriteInnerIq writes a match element holding
 * the user's own email and phone under my, then a contacts element listing added entries plain and
 * removed entries marked with d set to 1. The four sequences are stored as given and enumerated
 * only when WriteInnerIq runs, so their contents at that moment are what gets sent. The reply body
 * is not read.
 */
using System.Collections.Generic;
using System.Xml;
using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
    public class AddressBookUpdateRequest : OutgoingXmppIq
    {
        private const string NS = "fendelix:iq:matching";

        private string m_MyEmail;
        private string m_MyPhoneNumber;

        private IEnumerable<string> m_AddedEmails;
        private IEnumerable<string> m_AddedPhoneNumbers;
        private IEnumerable<string> m_RemovedEmails;
        private IEnumerable<string> m_RemovedPhoneNumbers;
      
        public AddressBookUpdateRequest(
                string myEmail, string myPhoneNumber, 
                IEnumerable<string> addedEmails, IEnumerable<string> removedEmails,
                IEnumerable<string> addedPhoneNumbers, IEnumerable<string> removedPhoneNumbers)
            : base("set")
        {
            m_MyEmail = myEmail;
            m_MyPhoneNumber = myPhoneNumber;
            m_AddedEmails = addedEmails;
            m_RemovedEmails = removedEmails;
            m_AddedPhoneNumbers = addedPhoneNumbers;
            m_RemovedPhoneNumbers = removedPhoneNumbers;
        }

        public override void WriteInnerIq(XmlWriter writer)
        {
            writer.WriteStartElement("match", NS);
            writer.WriteStartElement("my");
            // A null own email or phone is left out, giving an empty my element when both are
            // null.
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
            // A null list is skipped. The order is fixed as added emails, removed emails, added
            // phones, removed phones; added emails a and removed emails b give an email element a
            // followed by an email element b that carries d set to 1.
            if (m_AddedEmails != null)
            {
                foreach (string email in m_AddedEmails)
                {
                    writer.WriteElementString("email",email);
                }
            }
            if (m_RemovedEmails != null)
            {
                foreach (string email in m_RemovedEmails)
                {
                    writer.WriteStartElement("email");
                    // The attribute has to come before WriteString, because XmlWriter takes no
                    // attributes once element content has started.
                    writer.WriteAttributeString("d", "1");
                    writer.WriteString(email);
                    writer.WriteEndElement();
                }
            }
            if (m_AddedPhoneNumbers != null)
            {
                foreach (string phone in m_AddedPhoneNumbers)
                {
                    writer.WriteElementString("phone",phone);
                }
            }
            if (m_RemovedPhoneNumbers != null)
            {
                foreach (string phone in m_RemovedPhoneNumbers)
                {
                    writer.WriteStartElement("phone");
                    writer.WriteAttributeString("d", "1");
                    writer.WriteString(phone);
                    writer.WriteEndElement();
                }
            }
            // These close contacts and then match; my was already closed above.
            writer.WriteEndElement();	
            writer.WriteEndElement();	
        }

        /// <summary>
        /// Left empty, so nothing from the result is kept.
        /// </summary>
        public override void ParseInnerIq(XmlReader reader)
        {
        }
    }
}
