/*
 * Turns a status element inside a message into a status-message attachment that carries the
 * element's jid attribute and its text body.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Fendelix.Phone.Core.Datatypes.MessageExtensions;

namespace Fendelix.Phone.Core.Stanzas.MessageExtensions
{
    public class StatusMessageXmlParser : MessageAttachmentXmlParser
    {
        public List<MessageAttachment> Parse(XmlReader reader, String messageId)
        {
            // Any other node, or a status element with no jid, yields an empty list instead of
            // null, so callers can pass the result straight to AddRange.
            if ("status".Equals(reader.Name) && reader.NodeType == XmlNodeType.Element)
            {
                string jid = reader.GetAttribute("jid");

                //skip ahead to text (skip nlf)
                reader.Read();

                // Assumes the element holds text. The reads on either side move past the start tag
                // and then past the text node.
                string body = reader.ReadContentAsString();

                //skip to end of element
                reader.Read();

                if (jid != null)
                {
                    return Datatypes.MessageExtensions.StatusMessage.Create(
                        messageId,
                        new Datatypes.MessageExtensions.StatusMessage()
                        {
                            Jid = jid,
                            Body = body
                        });
                }
            }

            return new List<MessageAttachment>(); //not a status message
        }
    }
}
