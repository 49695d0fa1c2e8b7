/*
 * Writes a MessageBody as a body element, and parses a body element back into message attachments
 * through MessageBody.Create.
 */
using System;
using System.Xml;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;
using Fendelix.Phone.Core.Datatypes;
using System.Collections.Generic;

namespace Fendelix.Phone.Core.Stanzas.MessageExtensions
{
	public class MessageBodyXmlHelper:MessageAttachmentXmlParser,MessageAttachmentXmlWriter
	{
		public void Write(XmlWriter writer,MessageAttachmentStructure attachment)
		{
			// eg: <body>foo</body>
			MessageBody messageBody = attachment as MessageBody;
			writer.WriteElementString ("body", messageBody.Body);
		}

		public List<MessageAttachment> Parse(XmlReader reader,string messageId)
		{
			// eg: <body>foo</body>
			if(!"body".Equals(reader.Name) || reader.NodeType!=XmlNodeType.Element)
				return new List<MessageAttachment>();
				 
			reader.Read();				
			// An empty element, or one whose first child is not text, yields an empty body rather
			// than failing.
			if(reader.NodeType != XmlNodeType.Text && reader.NodeType != XmlNodeType.Whitespace)
				return MessageBody.Create(messageId,new MessageBody(){ Body=""});
			
			return MessageBody.Create(messageId,new MessageBody(){ Body=reader.ReadContentAsString()});
		}
	}
}
