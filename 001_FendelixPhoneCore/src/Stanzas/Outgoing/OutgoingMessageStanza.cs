using System;
using System.Xml;

using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.Core.Stanzas.MessageExtensions;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
	/// <summary>
	/// A chat message written from a Message. The stanza id is the message Uid, so the server's
	/// receipts and errors, which name the stanza id, come back to the stored message.
	/// </summary>
	public class OutgoingMessageStanza : OutgoingXmppStanza
	{
		private Message m_Message;
		private bool m_IsGroup;

		private OutgoingMessageStanza(Message message, bool isGroup)
			: base(message.Uid)
		{
			m_Message = message;
			m_IsGroup = isGroup;
		}

		/// <summary>
		/// A one-on-one message to the bin's contact.
		/// </summary>
		public static OutgoingMessageStanza CreateMessage(Message message)
		{
			return new OutgoingMessageStanza(message, false);
		}

		/// <summary>
		/// A message to a group; the group is named in "to" and in a g element, which is where the
		/// receiving side takes the bin from.
		/// </summary>
		public static OutgoingMessageStanza CreateGroupMessage(Message message)
		{
			return new OutgoingMessageStanza(message, true);
		}

		public override void WriteOutgoingStanza(XmlWriter writer)
		{
			// <message type="chat|groupchat" id="UID" to="BIN">
			//		<body>...</body> | <is-typing val="..." /> | <content ...>...</content>
			//		<g jid="BIN" />   (groups only)
			//		<fendelix push="..." qos="..." timestamp="..." />
			//		<request xmlns="fendelix:message:receipt" d="..." r="..." />   (when a receipt is wanted)
			// </message>
			writer.WriteStartElement("message");
			writer.WriteAttributeString("type", m_IsGroup ? "groupchat" : "chat");
			writer.WriteAttributeString("id", Id);
			writer.WriteAttributeString("to", m_Message.BinId);

			WriteAttachment(writer, MessageBody.Extract(m_Message));
			WriteAttachment(writer, IsTyping.Extract(m_Message));
			WriteAttachment(writer, ContentMessage.Extract(m_Message));

			if (m_IsGroup)
			{
				writer.WriteStartElement("g");
				writer.WriteAttributeString("jid", m_Message.BinId);
				writer.WriteEndElement();
			}

			XmppCommon.WriteFendelixTag(writer, m_Message.WriteRequestPush, m_Message.WriteRequestQos, DateUtils.ToUnixEpochMillis(m_Message.Timestamp));

			if (m_Message.WriteRequestDeliveryReceipt || m_Message.WriteRequestReadReceipt)
			{
				writer.WriteStartElement("request", "fendelix:message:receipt");
				writer.WriteAttributeString("d", m_Message.WriteRequestDeliveryReceipt ? "true" : "false");
				writer.WriteAttributeString("r", m_Message.WriteRequestReadReceipt ? "true" : "false");
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
			writer.Flush();
		}

		private static void WriteAttachment(XmlWriter writer, MessageAttachmentStructure attachment)
		{
			if (attachment == null)
			{
				return;
			}
			MessageAttachmentXmlWriter attachmentWriter = MessageAttachmentXmlRouter.getWriter(attachment);
			if (attachmentWriter != null)
			{
				attachmentWriter.Write(writer, attachment);
			}
		}
	}
}
