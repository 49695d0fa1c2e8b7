/*
 * Sends an IQ get with an empty ping element in the urn:xmpp:ping namespace. The reply parser
 * reads forward to the first end element or the end of input and keeps nothing.
 */
using System.Xml;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
    public class PingRequest : OutgoingXmppIq
    {
        private const string NS = "urn:xmpp:ping";

        public PingRequest() : base("get") { }

        public override void WriteInnerIq(XmlWriter writer)
        {
            writer.WriteStartElement("ping", NS);
            writer.WriteEndElement();
        }

        public override void ParseInnerIq(XmlReader reader)
        {
            reader.Read();
            while (!reader.EOF && reader.NodeType != XmlNodeType.EndElement)
            {
                reader.Read();
            }
        }
    }
}
