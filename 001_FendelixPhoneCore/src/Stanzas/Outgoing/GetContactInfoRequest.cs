/*
 * Builds a get query for one contact, looked up either by username or by jid, and reads the reply.
 * The constructor fixes the mode. The mode then decides what WriteInnerIq writes, which error code
 * ParseErrorIq records on item-not-found, and how IsDuplicate compares two requests.
 */
using System;
using System.Xml;

using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
	public class GetContactInfoRequest : OutgoingXmppIq
	{
		private const string NS = "fendelix:iq:friend";

		private const int MODE_REQUEST_BY_USERNAME = 0;

		private const int MODE_REQUEST_BY_JID = 1;

		private string m_Username;

		private string m_Jid;

		private Contact m_Contact;

		private int m_Mode = -1;

		public int Mode { get { return m_Mode; } }

		public Contact Contact { get { return m_Contact; } }

		public const int ERROR_CODE_USERNAME_NOT_FOUND = 201;

		public const int ERROR_CODE_JID_NOT_FOUND = 202;

		/// <summary>
		/// Only one of username and jid may be non-null: passing both throws ArgumentException, and
		/// passing both as null selects jid mode with a null jid.
		/// </summary>
		public GetContactInfoRequest(string username, string jid)
			: base("get")
		{
			if (username == null)
			{
				m_Jid = jid;
				m_Mode = MODE_REQUEST_BY_JID;
			}
			else if (jid == null)
			{
				m_Username = username;
				m_Mode = MODE_REQUEST_BY_USERNAME;
			}
			else throw new ArgumentException();
		}

		public static GetContactInfoRequest requestByUsername(string username)
		{
			return new GetContactInfoRequest(username, null);
		}

		public static GetContactInfoRequest requestByJid(string jid)
		{
			return new GetContactInfoRequest(null, jid);
		}

		public override void WriteInnerIq(XmlWriter writer)
		{
			writer.WriteStartElement("query", NS);
			{
				writer.WriteStartElement("item");
				if (m_Mode == MODE_REQUEST_BY_JID)
				{
					writer.WriteAttributeString("jid", m_Jid);
				}
				else if (m_Mode == MODE_REQUEST_BY_USERNAME)
				{
					writer.WriteAttributeString("username", m_Username);
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		public override void ParseInnerIq(XmlReader reader)
		{
			reader.MoveToContent();
			// The namespace is checked before the query start tag is consumed. After that, each
			// item element is parsed, and if several parse, the last non-null contact is kept.
			if (!NS.Equals(reader.NamespaceURI)) { throw new XmlException(String.Format("XMLNS does not match {0}", NS)); }
			reader.ReadStartElement("query");

			while (!reader.EOF)
			{
				if ("item".Equals(reader.Name))
				{
					Contact contact = XmppCommon.ParseContact(reader, false);
					if (contact != null)
						m_Contact = contact;
				}
				reader.Read();
			}
		}

		public override void ParseErrorIq(XmlReader reader)
		{
			reader.MoveToContent();
			if (!NS.Equals(reader.NamespaceURI)) { throw new XmlException(String.Format("XMLNS does not match {0}", NS)); }
			reader.ReadStartElement("query");
			while (!reader.EOF)
			{
				// The error context records which lookup key failed. The method returns on the
				// first item-not-found and leaves the reader there.
				if ("item-not-found".Equals(reader.Name))
				{
					if (m_Mode == MODE_REQUEST_BY_JID)
					{
						m_ErrorCode = ERROR_CODE_JID_NOT_FOUND;
						m_ErrorContext = m_Jid;
						return;
					}
					else if (m_Mode == MODE_REQUEST_BY_USERNAME)
					{
						m_ErrorCode = ERROR_CODE_USERNAME_NOT_FOUND;
						m_ErrorContext = m_Username;
						return;
					}
				}
				reader.Read();
			}
		}

		public override bool IsDuplicate(OutgoingXmppStanza stanza)
		{
			GetContactInfoRequest request = stanza as GetContactInfoRequest;

			// Two requests match only when both are of this type, in the same mode and with equal
			// keys. For example, two requestByUsername calls with the same name count as
			// duplicates.
			if (request != null && request.m_Mode == m_Mode)
			{
				if (m_Mode == MODE_REQUEST_BY_JID)
					return m_Jid.Equals(request.m_Jid);
				else if (m_Mode == MODE_REQUEST_BY_USERNAME)
					return m_Username.Equals(request.m_Username);
			}

			return false;
		}
	}
}
