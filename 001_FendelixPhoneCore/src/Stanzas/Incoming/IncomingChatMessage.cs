using System;
using System.Collections.Generic;
using System.Xml;

using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;
using Fendelix.Phone.Core.Stanzas.MessageExtensions;

namespace Fendelix.Phone.Core.Stanzas.Incoming
{
	public class IncomingChatMessage : IncomingMessage
	{
		private Message m_Message;
		private List<MessageAttachment> m_Attachments;
		
		public Message Message { get { return m_Message; } }

		public IncomingChatMessage() : base(Type.ChatMessage)
		{
			m_Attachments = new List<MessageAttachment>();
		}

		//Sadly, the message attachments are always at the end.
		protected override void DoneParsing()
		{
			// Base parsing completes first so m_From, m_Bin, m_Id and m_Timestamp are set before
			// the message is built.
			base.DoneParsing();
			// Without both sender and bin, Message stays null.
			if (m_From != null && m_Bin != null)
			{
				//Message constructor defaults Datetimes to DateTime.Now, so
				//this has to come last.
				m_Message = Message.IncomingMessage(m_Bin.Identifier, m_From.Identifier, m_Id, m_Timestamp);

				m_Message.RequestReadReceipt = m_RequestReadReceipt;
				
				//Attachments can be empty, but we still need for local reasons,
				//for example in the case of a user typing that message notification
				m_Message.Attachments.Assign(m_Attachments);
			}
		}
		
		protected override void ParseChildElement(XmlReader reader)
		{
			MessageAttachmentXmlParser parser = null;

			// Attachment parsers are only looked up for start tags; other nodes go to the base
			// parser.
			if(reader.NodeType == XmlNodeType.Element)
				parser = MessageAttachmentXmlRouter.getParser(reader.Name);

			// "g" sets the bin from its jid attribute and is still routed to a parser or the base
			// parser below.
			if ("g".Equals(reader.Name))
                m_Bin = Jid.FromString(reader.GetAttribute("jid"));
            if(parser != null){
                // m_Id must already be parsed so attachments carry their message id.
                m_Attachments.AddRange(parser.Parse(reader, m_Id));
            }
            else{
                base.ParseChildElement(reader);
            }
        }
	}
}
