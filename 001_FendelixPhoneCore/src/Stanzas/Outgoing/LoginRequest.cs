using System;
using System.Xml;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.Core;


namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
	/// <summary>
	/// Logs in an existing account by username or email in a jabber:iq:auth set, from the
	/// pre-auth stream. The reply names the account's node, from which the caller builds its jid.
	/// </summary>
	public class LoginRequest : OutgoingXmppIq
	{
		private const string NS = "jabber:iq:auth";

		public const int ERROR_CODE_EMAIL_NOT_REGISTERED = 201;
		public const int ERROR_CODE_USERNAME_NOT_REGISTERED = 202;
		public const int ERROR_CODE_WRONG_PASSWORD = 203;
		public const int ERROR_CODE_TOO_MANY_DEVICES = 204;

		private string m_User;
		private string m_Password;
		private DeviceIdentifier m_DeviceId;
		private string m_Node;
		private string m_HashedPassword;

		private bool m_IsHashed = false;

		public string Node
		{
			get { return m_Node; }
		}

		/// <summary>
		/// The password as given, not hashed; the caller hashes it for the credentials.
		/// </summary>
		public string Password
		{
			get { return m_Password; }
		}

		/// <summary>
		/// The user is a username or an email; a valid email address is sent as email.
		/// </summary>
		public LoginRequest(string user, string password, DeviceIdentifier deviceId, bool hashed)
			: base("set")
		{
			m_User = user;
			m_Password = password;
			m_DeviceId = deviceId;
			m_IsHashed = hashed;

			if (hashed)
			{
				m_HashedPassword = FormatHelper.Sha1Hash(m_Password);
			}
		}

		public override void WriteInnerIq(XmlWriter writer)
		{
			writer.WriteStartElement("query", NS);

			writer.WriteElementString(FormatHelper.isValidEmail(m_User) ? "email" : "username", m_User);
			writer.WriteStartElement("password");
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

			// Each device extra is written as an element named by its key, as in registration.
			foreach (string key in m_DeviceId.Extras.Keys)
			{
				writer.WriteElementString(key, m_DeviceId.Extras[key]);
			}

			writer.WriteEndElement();
		}

		/// <summary>
		/// Reads to the end of input looking for &lt;node&gt;; without one, Node stays null.
		/// </summary>
		public override void ParseInnerIq(XmlReader reader)
		{
			reader.MoveToContent();
			if (!NS.Equals(reader.NamespaceURI))
			{
				throw new XmlException(String.Format("XMLNS does not match {0}", NS));
			}
			reader.ReadStartElement("query");

			while (!reader.EOF)
			{
				if ("node".Equals(reader.Name))
				{
					m_Node = reader.ReadInnerXml();
				}
				reader.Read(); //Just skip unknown tags
			}
		}

		/// <summary>
		/// The generic &lt;error code="..."&gt; form. For an unknown email or username the context
		/// is the value that was not found.
		/// </summary>
		public override void ParseErrorIq(XmlReader reader)
		{
			base.ParseErrorIq(reader);

			if (m_ErrorCode == ERROR_CODE_EMAIL_NOT_REGISTERED || m_ErrorCode == ERROR_CODE_USERNAME_NOT_REGISTERED)
			{
				m_ErrorContext = m_User;
			}
		}
	}
}
