/*
 * Sends a set IQ whose body is a match element in the matching namespace, holding a my element
 * with attribute d set to 1. ParseInnerIq is empty, so nothing from the reply body is read.
 */
using System.Xml;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
    public class MatchingOptOutRequest : OutgoingXmppIq
    {
        private const string NS = "fendelix:iq:matching";

        public MatchingOptOutRequest()
            : base("set")
        {
        }

        public override void WriteInnerIq(XmlWriter writer)
        {
            writer.WriteStartElement("match", NS);
            writer.WriteStartElement("my");
            writer.WriteAttributeString("d", "1");
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public override void ParseInnerIq(XmlReader reader)
        {
            
        }
    }
}
