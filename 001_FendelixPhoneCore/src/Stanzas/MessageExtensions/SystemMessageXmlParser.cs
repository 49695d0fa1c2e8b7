/*
 * Turns a sysmsg element into a system-message attachment list; any other node yields an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;
using Message=Fendelix.Phone.Core.Datatypes.Message;

namespace Fendelix.Phone.Core.Stanzas.MessageExtensions
{
    public class SystemMessageXmlParser:MessageAttachmentXmlParser
    {
        public SystemMessageXmlParser()
            : base()
        {

        }

        public List<MessageAttachment> Parse(XmlReader reader, string messageId)
        {
            if ("sysmsg".Equals(reader.Name) && reader.NodeType == XmlNodeType.Element)
            {

                // ReadInnerXml returns the element's content as markup text, child tags included,
                // and moves the reader past the element's end.
                return Datatypes.MessageExtensions.SystemMessage.Create(messageId, new SystemMessage() { Body = reader.ReadInnerXml() });
            }
            return new List<MessageAttachment>();
        }
    }
}
