/*
 * Writes and reads the is-typing element, which carries a true/false typing flag, and turns a
 * parsed element into an IsTyping attachment list.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;
using Message = Fendelix.Phone.Core.Datatypes.Message;

namespace Fendelix.Phone.Core.Stanzas.MessageExtensions
{
    public class IsTypingXmlHelper : MessageAttachmentXmlParser, MessageAttachmentXmlWriter
    {
        public void Write(XmlWriter writer, MessageAttachmentStructure attachment)
        {
            // The attachment must be an IsTyping; any other type gives null here, and reading
            // Typing then throws.
            IsTyping isTyping = attachment as IsTyping;
            writer.WriteStartElement("is-typing");
            writer.WriteAttributeString("val", isTyping.Typing ? "true" : "false");
            writer.WriteEndElement();
        }

        public List<MessageAttachment> Parse(XmlReader reader, string messageId)
        {
            if (reader.Name.Equals("is-typing") && reader.NodeType == XmlNodeType.Element)
            {
                // Only the exact string true counts; a missing or differently cased val is read as
                // false.
                bool isTyping = "true".Equals(reader.GetAttribute("val"));
                // Steps past the start tag and any end tag of the same name, so the caller
                // continues at the following node.
                while (reader.Name.Equals("is-typing") && !reader.EOF)
                {
                    reader.Read();
                }

                return IsTyping.Create(messageId, new IsTyping() { Typing = isTyping });
            }
            // An empty list tells the caller this node was not an is-typing element.
            return new List<MessageAttachment>();
        }
    }
}
