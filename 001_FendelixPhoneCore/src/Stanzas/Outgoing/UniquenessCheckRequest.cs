/*
 * Asks the server, with an IQ get in fendelix:iq:check-unique, whether an email or a username is
 * still free. The mode decides which element is written and which element of the reply is read.
 * IsUnique comes from that element's is-unique attribute and stays false when no match is found.
 */
using System;
using System.Xml;
using Fendelix.Phone.Core;



namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
	public class UniquenessCheckRequest : OutgoingXmppIq
	{

		private const string NS = "fendelix:iq:check-unique";
	
		public const int CHECK_EMAIL = 0;
		public const int CHECK_USERNAME = 1;

		/// <summary>
		/// Only CHECK_EMAIL or CHECK_USERNAME have an effect; any other value writes an empty query
		/// and never sets IsUnique.
		/// </summary>
		private int m_Mode = -1;

		private string m_StringToCheck;
		private bool m_IsUnique;

		public string StringToCheck
		{
			get { return m_StringToCheck; }
		}
		public int Mode
		{
			get { return m_Mode; }
		}
		public bool IsUnique
		{
			get { return m_IsUnique; }
		}

		public UniquenessCheckRequest(string check, int mode) : base("get")
		{
			m_StringToCheck = check;
			m_Mode = mode;
		}
		public override void WriteInnerIq(XmlWriter writer)
		{
			writer.WriteStartElement("query", NS);
			if (m_Mode == CHECK_USERNAME)
			{
				writer.WriteElementString("username", m_StringToCheck);
			}

			if(m_Mode == CHECK_EMAIL)
			{
				writer.WriteElementString("email", m_StringToCheck);
			}
			writer.WriteEndElement();
		}

		public override void ParseInnerIq(XmlReader reader)
		{
			// The namespace is checked on query itself: the node after it may be the closing iq
			// (<query/>) or whitespace, which are in no namespace.
			reader.MoveToContent();
			if (!NS.Equals(reader.NamespaceURI))
			{
				throw new XmlException(String.Format("XMLNS does not match {0}", NS));
			}

			reader.ReadStartElement("query");

			while (!reader.EOF)
			{

				// Only element nodes that match the mode count. For example, <username
				// is-unique="true"/> in username mode gives true, and any value other than exactly
				// "true" gives false. If several match, the last one wins.
				if ("username".Equals(reader.Name) && XmlNodeType.Element == reader.NodeType && m_Mode == CHECK_USERNAME)
				{
					m_IsUnique = "true".Equals(reader.GetAttribute("is-unique"));
				}
				else if ("email".Equals(reader.Name) && XmlNodeType.Element == reader.NodeType && m_Mode == CHECK_EMAIL)
				{
					m_IsUnique = "true".Equals(reader.GetAttribute("is-unique"));
				}

				reader.Read(); //Just skip unknown tags

			}


		}

		public override bool IsDuplicate(OutgoingXmppStanza stanza)
		{
			// Two requests are duplicates when both are uniqueness checks with the same mode and a
			// case-sensitive equal string.
			return stanza is UniquenessCheckRequest && ((UniquenessCheckRequest)stanza).m_Mode == m_Mode && ((UniquenessCheckRequest)stanza).m_StringToCheck.Equals(m_StringToCheck);
			
		}

	}
}
