/*
 * Builds and parses the user-profile IQ in the fendelix:iq:user-profile namespace. The
 * parameterless constructor makes a get with an empty query, and the four-argument one makes a set
 * that writes only its non-null fields. Parsing a reply overwrites a field only when its element
 * is present. After a reply, each property therefore holds the server's value or, failing that,
 * what the constructor was given.
 */
using System;
using System.Linq;
using System.Xml;
using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
    public class UserProfileRequest : OutgoingXmppIq
    {
        public string Email { get { return m_Email; } }
        public string FirstName { get { return m_FirstName; } }
        public string LastName { get { return m_LastName; } }
        /// <summary>
        /// False unless a reply's email element carries confirmed="true"; the constructors never
        /// set it.
        /// </summary>
        public bool IsEmailConfirmed { get { return m_EmailConfirmed; } }
        public string Username { get { return m_Username; } }
        public string PhotoUrl { get { return m_PhotoUrl; } }
        /// <summary>
        /// Null means the value was neither sent nor received.
        /// </summary>
        public bool? PushPreview { get { return m_PushPreview; } }

        private string m_Email;
        private string m_FirstName;
        private string m_LastName;
        private string m_Username;
        private string m_PhotoUrl;
        private bool m_EmailConfirmed;
        private bool? m_PushPreview;

        public UserProfileRequest()
            : base("get")
        {

        }

        public UserProfileRequest(string firstname, string lastname, string email, bool? pushpreview)
            :base("set")
        {
            m_FirstName = firstname;
            m_LastName = lastname;
            m_Email = email;
            m_PushPreview = pushpreview;
        }

        public override void WriteInnerIq(XmlWriter writer)
        {
            writer.WriteStartElement("query", "fendelix:iq:user-profile");

            if ("set".Equals(Type))
            {
                if (m_Email != null)
                {
                    writer.WriteElementString("email", m_Email);
                }
                if (m_FirstName != null)
                {
                    writer.WriteElementString("first", m_FirstName);
                }
                if (m_LastName != null)
                {
                    writer.WriteElementString("last", m_LastName);
                }
                if (m_PushPreview != null)
                {
                    // Written as lowercase "true" or "false", the same text the parser compares
                    // against.
                    writer.WriteElementString("push-preview", m_PushPreview.Value ? "true" : "false");
                }
            }

            writer.WriteEndElement();
        }

        public override void ParseInnerIq(XmlReader reader)
        {
            if (!"query".Equals(reader.Name))
            {
                reader.Read();
                throw new XmlException(string.Format("Expected query got {0}", reader.Name));
            }

            if (!"fendelix:iq:user-profile".Equals(reader.NamespaceURI))
                throw new XmlException("XMLNS does not match fendelix:iq:user-profile");

            // Runs until the closing iq; the query start element matches no case and is passed by
            // the final Read, so the reader moves into its children.
            while (!("iq".Equals(reader.Name) && reader.NodeType == XmlNodeType.EndElement) && !reader.EOF)
            {
                if ("first".Equals(reader.Name))
                {
                    // <first/> gives "", as <first></first> does; the reader ends past the element.
                    m_FirstName = reader.ReadElementContentAsString();
                }
                else if ("last".Equals(reader.Name))
                {
                    // <last/> gives "", as <last></last> does; the reader ends past the element.
                    m_LastName = reader.ReadElementContentAsString();
                }
                else if ("email".Equals(reader.Name))
                {
                    // The confirmed attribute is read while the reader is still on the email
                    // element, before reading its content moves the reader off it.
                    m_EmailConfirmed = "true".Equals(reader.GetAttribute("confirmed"));

                    // An empty email element leaves m_Email unchanged and only steps past the
                    // element.
                    if (!reader.IsEmptyElement)
                    {
                        m_Email = reader.ReadInnerXml();
                        
                    }
                    else
                        reader.Read();
                }
                else if ("pic".Equals(reader.Name))
                {
                    m_PhotoUrl = reader.ReadInnerXml();
                }
                else if ("username".Equals(reader.Name))
                {
                    m_Username = reader.ReadInnerXml();
                }
                else if ("push-preview".Equals(reader.Name))
                {
                    // Only the exact text "true" gives true; any other content, including "True"
                    // or "1", sets false rather than leaving the value unset.
                    m_PushPreview = "true".Equals(reader.ReadInnerXml());
                }
                else
                {
                    reader.Read();
                }
            }

            // Skip over the end element
            if ("iq".Equals(reader.Name))
            {
                // Skip moves past the closing iq so the caller continues after this stanza.
                reader.Skip();
            }
        }
    }
}
