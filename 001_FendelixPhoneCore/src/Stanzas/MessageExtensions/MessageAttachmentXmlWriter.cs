/*
 * Contract writing one attachment structure, such as IsTyping, to an XmlWriter.
 */
using System.Xml;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;

namespace Fendelix.Phone.Core.Stanzas.MessageExtensions
{
    public interface MessageAttachmentXmlWriter
    {
        void Write(XmlWriter writer, MessageAttachmentStructure attachment);
    }
}
