/*
 * Builds an IQ set that registers an account in jabber:iq:register. Under a query element it
 * writes the email, password, device id, username, names and any device extras. A result reply is
 * scanned for a node element: finding one sets the status to success, otherwise to cancel. An
 * error reply sets the status from the error type and records whether the email or the username
 * was taken, with that value as the error context. The status stays -1 until one of the parsers
 * runs.
 */
using System;
using System.Xml;
using System.Security.Cryptography;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.Core;


namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
	public class RegistrationRequest : OutgoingXmppIq
	{
		private const string NS = "jabber:iq:register";

		public const int STATUS_CANCEL_REGISTRATION = 0;
		public const int STATUS_REQUIRES_MODIFICATION = 1;
		public const int STATUS_SUCCESS = 2;

		public const int ERROR_CODE_EMAIL_TAKEN = 201;
		public const int ERROR_CODE_USERNAME_TAKEN = 202;

		/// <summary>
		/// Still -1 if an error reply has no error element, or its type is neither cancel nor
		/// modify.
		/// </summary>
		private int m_RegistrationStatus = -1;

		private string m_Email;
		private string m_Username;
		private DeviceIdentifier m_DeviceId;
		private string m_Password;
		private string m_FirstName;
		private string m_LastName;
		private string m_Node;
		private string m_HashedPassword;

		private bool m_IsHashed = false;

		public string Node
		{
			get { return m_Node; }
		}
		public string Password
		{
			get { return m_Password; }
		}
		public string Username
		{
			get { return m_Username; }
		}
		public string Email
		{
			get { return m_Email; }
		}
		public string FirstName
		{
			get { return m_FirstName; }
		}
		public string LastName
		{
			get { return m_LastName; }
		}
		public int Status
		{
			get { return m_RegistrationStatus; }
		}

		public RegistrationRequest(string email, string password, DeviceIdentifier deviceId, string username, string first, string last)
			: this(email, password, deviceId, username, first, last, false)
		{

		}

		public RegistrationRequest(string email, string password, DeviceIdentifier deviceId, string username, string first, string last, bool hashed)
			: base("set")
		{

			SHA1Managed digester = new SHA1Managed();

			m_Email = email;
			m_Password = password;
			m_DeviceId = deviceId;
			m_Username = username;
			m_FirstName = first;
			m_LastName = last;
			m_IsHashed = hashed;

			// In the hashed case, the value from FormatHelper.Sha1Hash is what gets written, while
			// Password still returns the plain text.
			if (hashed)
			{
				m_HashedPassword = FormatHelper.Sha1Hash(m_Password);
			}

		}

		public override void WriteInnerIq(XmlWriter writer)
		{

			writer.WriteStartElement("query", NS);

			writer.WriteElementString("email", m_Email);
			writer.WriteStartElement("password");
			// Tells the server which of the two password forms the element text is in.
			writer.WriteAttributeString("hashed", m_IsHashed ? "true" : "false");

			if (m_IsHashed)
			{
				writer.WriteString(m_HashedPassword);
			}
			else
			{
				writer.WriteString(m_Password);
			}
			writer.WriteEndElement();

			writer.WriteElementString("device-id", m_DeviceId.DeviceId);
			writer.WriteElementString("username", m_Username);
			writer.WriteElementString("first", m_FirstName);
			writer.WriteElementString("last", m_LastName);

			// Each extra key becomes an element name, with its value as the element's text.
			foreach (string key in m_DeviceId.Extras.Keys)
			{
				writer.WriteElementString(key, m_DeviceId.Extras[key]);
			}

			writer.WriteEndElement();

		}

		public override void ParseInnerIq(System.Xml.XmlReader reader)
		{
			// MoveToContent lands on the query element, so its namespace can be checked before
			// ReadStartElement steps inside it.
			reader.MoveToContent();
			if (!NS.Equals(reader.NamespaceURI))
			{
				throw new XmlException("XMLNS does not match jabber:iq:register");
			}
			reader.ReadStartElement("query");

			// Reads to the end of input, so a node element at any depth counts. Example:
			// <node>abc</node> gives m_Node "abc" and status 2.
			while (!reader.EOF)
			{
				if ("node".Equals(reader.Name))
				{
					m_Node = reader.ReadInnerXml();
				}
				reader.Read(); //Just skip unknown tags
			}

			if (m_Node == null)
			{
				m_RegistrationStatus = STATUS_CANCEL_REGISTRATION;
			}
			else
			{
				m_RegistrationStatus = STATUS_SUCCESS;
			}


		}

		public override void ParseErrorIq(System.Xml.XmlReader reader)
		{

			string typeString = null;

			reader.MoveToContent();
			if (!NS.Equals(reader.NamespaceURI))
			{
				throw new XmlException("XMLNS does not match jabber:iq:register");
			}
			reader.ReadStartElement("query");

			// ReadToFollowing searches the rest of the input at any depth; if no error element is
			// found, the status is left unchanged.
			if (!reader.ReadToFollowing("error"))
			{
				//Did not find the error element, no need to continue
				return;
			}


			typeString = reader.GetAttribute("type");
			if (typeString != null)
			{
				switch (typeString)
				{
					case "cancel":
						m_RegistrationStatus = STATUS_CANCEL_REGISTRATION;
						break;

					case "modify":
						m_RegistrationStatus = STATUS_REQUIRES_MODIFICATION;
						break;
				}

			}

			// The scan starts on the error element and stops at the first condition it knows.
			// Example: type "modify" with <username-already-exists/> gives status 1, code 202, and
			// the requested username as the context.
			while (!reader.EOF)
			{
				if ("already-registered".Equals(reader.Name))
				{
					m_ErrorCode = RegistrationRequest.ERROR_CODE_EMAIL_TAKEN;
					m_ErrorContext = m_Email;
					break; //We already found our info, just return
				}
				else if ("username-already-exists".Equals(reader.Name))
				{
					m_ErrorCode = RegistrationRequest.ERROR_CODE_USERNAME_TAKEN;
					m_ErrorContext = m_Username;
					break; //We already found our info, just return
				}

				reader.Read();


			}


		}

	}
}
