/*
 * Contract reading message attachments from an XmlReader for the message with the given id.
 */
using System.Collections.Generic;
using System.Xml;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;

namespace Fendelix.Phone.Core.Stanzas.MessageExtensions
{
    public interface MessageAttachmentXmlParser
    {
        List<MessageAttachment> Parse(XmlReader reader, string messageId);
    }
}
