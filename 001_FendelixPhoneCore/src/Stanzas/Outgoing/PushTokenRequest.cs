/*
 * Builds an IQ set that registers a push URI, sent as a single t element inside query. The reply's
 * contents are read past and not kept.
 */
using System;
using System.Xml;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
    public class PushTokenRequest : OutgoingXmppIq
    {
        private const string NS = "fendelix:iq:push";

        public string PushUri { get; private set; }

        public PushTokenRequest(string pushUri) : base("set")
        {
            PushUri = pushUri;
        }
       

        public override void WriteInnerIq(XmlWriter writer)
        {
            writer.WriteStartElement("query", NS);
            writer.WriteElementString("t",PushUri);
            writer.WriteEndElement();
        }

        public override void ParseInnerIq(XmlReader reader)
        {
            // Unlike the friend suggestion request, a reply in another namespace throws here.
            reader.MoveToContent();
            if (!NS.Equals(reader.NamespaceURI))
            {
                throw new XmlException(String.Format("XMLNS does not match {0}", NS));
            }
            reader.ReadStartElement("query");
            // Consumes nodes up to the closing query tag or the end of input, so the reader is
            // left at that end tag.
            while (!("query".Equals(reader.Name) && reader.NodeType==XmlNodeType.EndElement) && !reader.EOF)
            {
                reader.Read();
            }
		}
    }
}
