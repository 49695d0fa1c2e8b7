/*
 * Parses an incoming receipt stanza into a receipt state and the ids of the messages it covers.
 * ParseChildElement handles only the receipt element in its own namespace and hands every other
 * child to the base parser.
 */
using System.Collections.Generic;
using System.Xml;

using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.Core.Stanzas.Incoming
{
	public class IncomingReceiptMessage : IncomingMessage
	{
		private List<string> m_MessageIds;

		private Message.MessageState m_ReceiptType;

		public IncomingReceiptMessage() : base(Type.ReceiptMessage)
		{
			m_MessageIds = new List<string>();
		}

		public List<string> MessageIds { get { return m_MessageIds; } }

		public Message.MessageState ReceiptType { get { return m_ReceiptType; } }

		protected override void ParseChildElement(XmlReader reader)
		{
			if ("receipt".Equals(reader.Name) && "fendelix:message:receipt".Equals(reader.NamespaceURI))
			{
				string receiptType = reader.GetAttribute("type");
				// A type other than these four leaves m_ReceiptType at its default value. Note
				// that "read" maps to Received.
				if ("sent".Equals(receiptType))
				{
					m_ReceiptType = Message.MessageState.Sent;
				}
				else if ("pushed".Equals(receiptType))
				{
					m_ReceiptType = Message.MessageState.Pushed;
				}
				else if ("delivered".Equals(receiptType))
				{
					m_ReceiptType = Message.MessageState.Delivered;
				}
				else if ("read".Equals(receiptType))
				{
					m_ReceiptType = Message.MessageState.Received;
				}
				
				// Walks forward until the closing receipt tag or the end of input, collecting the
				// id attribute of each msgid node. The Read after the loop steps past that closing
				// tag.
				while ((reader.NodeType != XmlNodeType.EndElement || !"receipt".Equals(reader.Name)) && !reader.EOF)
				{
					if ("msgid".Equals(reader.Name))
					{
						m_MessageIds.Add(reader.GetAttribute("id"));
					}
					reader.Read();
				}
				reader.Read();
			}
			else 
			{
				base.ParseChildElement(reader);
			}
		}
	}
}
