/*
 * Builds a read-receipt message stanza listing the ids of several messages that share one
 * correspondent and one bin. It adds a g element carrying the bin's jid when the bin differs from
 * the correspondent.
 */
using System;
using System.Xml;

using Fendelix.Phone.Core.Datatypes;

using System.Collections.Generic;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
	public class OutgoingReceiptStanza: OutgoingXmppStanza
	{
		private List<Message> m_Messages;
		private string m_Receiver;
		private string m_Bin;
		private long m_Timestamp;

		public long Timestamp {
			get {
				return m_Timestamp;
			}
		}

		public OutgoingReceiptStanza (List<Message> messages, long timestamp)
		{
			// A null or empty list is rejected because the receiver and bin are taken from the
			// first message.
			if (messages == null || messages.Count == 0) {
				throw new Exception ("Invalid parameters for OutgoingReceiptStanza");
			}
			m_Receiver = messages [0].CorrespondentId;
			m_Bin = messages [0].BinId;
			foreach (Message message in messages) {
				// Every message must match the first one's bin and correspondent, so a single
				// stanza has one receiver and one bin; one mismatch throws.
				if (!m_Bin.Equals (message.BinId) || !m_Receiver.Equals (message.CorrespondentId)) {
					throw new Exception ("Invalid parameters for OutgoingReceiptStanza");
				}
			}
			m_Messages = messages;
			m_Timestamp = timestamp;
		}
		
		public override void WriteOutgoingStanza (XmlWriter writer)
		{
			// <message type="receipt" id="..." to="...">  
  			//		<receipt xmlns="fendelix:message:receipt" type="read">
  			//			<msgid id="..." />  
  			//		</receipt>
			// 		<g jid="..." />  
			// </message>  
			
			writer.WriteStartElement ("message");
			writer.WriteAttributeString ("type", "receipt");
			writer.WriteAttributeString ("id", Id);
			writer.WriteAttributeString ("to", m_Receiver);
			XmppCommon.WriteFendelixTag (writer, true, true, m_Timestamp);
			
			writer.WriteStartElement ("receipt", "fendelix:message:receipt");
			writer.WriteAttributeString ("type", "read");
			// One msgid element is written per message, carrying its Uid, in list order.
			foreach (Message message in m_Messages) {
				writer.WriteStartElement ("msgid");
				writer.WriteAttributeString ("id", message.Uid);
				writer.WriteEndElement ();
			}
			writer.WriteEndElement ();
			
			if (!m_Bin.Equals (m_Receiver)) {
				writer.WriteStartElement ("g");
				writer.WriteAttributeString ("jid", m_Bin);
				writer.WriteEndElement ();
			}
			
			writer.WriteEndElement ();
			writer.Flush ();
		}
	}
}
