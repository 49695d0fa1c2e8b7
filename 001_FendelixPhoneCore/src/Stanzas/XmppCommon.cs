/*
 * Shared XMPP helpers: reader and writer factories, the fendelix extension tag, and parsers that
 * turn roster item and group elements into Contact objects. The readers accept fragments and
 * ignore DTDs, comments, processing instructions and whitespace, without checking characters. The
 * writers emit fragments with no XML declaration. The parsers expect the reader on the item or g
 * element and read forward to its end element.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Fendelix.Phone.Core.Stanzas.Outgoing;
using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.Core.Stanzas
{
    public class XmppCommon
    {
        /// <summary>
        /// A timestamp of -1 makes the full overload omit the timestamp attribute.
        /// </summary>
        public static void WriteFendelixTag(XmlWriter writer, bool push, bool qos)
        {
            WriteFendelixTag(writer, push, qos, -1);
        }

        public static XmlReader CreateXmlReader(TextReader stream)
        {
            XmlReaderSettings xrs = new XmlReaderSettings();

            // Disposing the reader leaves the text reader open for the caller.
            xrs.CloseInput = false;

            // Fragment conformance lets one reader take a run of stanzas with no single root
            // element.
            xrs.ConformanceLevel = ConformanceLevel.Fragment;
            xrs.DtdProcessing = DtdProcessing.Ignore;
            xrs.IgnoreComments = true;
            xrs.IgnoreProcessingInstructions = true;
            xrs.IgnoreWhitespace = true;
            xrs.CheckCharacters = false;

            return XmlReader.Create(stream, xrs);
        }

        public static XmlReader CreateXmlReader(Stream stream)
        {
            XmlReaderSettings xrs = new XmlReaderSettings();
            xrs.ConformanceLevel = ConformanceLevel.Fragment;
            xrs.DtdProcessing = DtdProcessing.Ignore;
            xrs.IgnoreComments = true;
            xrs.IgnoreProcessingInstructions = true;
            xrs.IgnoreWhitespace = true;
            xrs.CheckCharacters = false;

            return XmlReader.Create(stream, xrs);
        }

        public static XmlWriter CreateXmlWriter(Stream stream)
        {
            XmlWriterSettings xws = new XmlWriterSettings();
            xws.CheckCharacters = false;
            // Passing false to UTF8Encoding leaves out the byte order mark.
            xws.Encoding = new System.Text.UTF8Encoding(false);
            xws.ConformanceLevel = ConformanceLevel.Fragment;
            xws.OmitXmlDeclaration = true;

            return XmlWriter.Create(stream, xws);
        }

        public static XmlWriter CreateXmlWriter(TextWriter stream)
        {
            XmlWriterSettings xws = new XmlWriterSettings();

            xws.CheckCharacters = false;
            xws.Encoding = new System.Text.UTF8Encoding(false);
            xws.ConformanceLevel = ConformanceLevel.Fragment;
            xws.OmitXmlDeclaration = true;

            return XmlWriter.Create(stream, xws);
        }
        /// <summary>
        /// Example: push true, qos false and timestamp 1000 give &lt;fendelix push="true"
        /// qos="false" timestamp="1000" /&gt;. The incoming parser reads the timestamp as Unix
        /// epoch milliseconds.
        /// </summary>
        public static void WriteFendelixTag(XmlWriter writer, bool push, bool qos, long timestamp)
        {
            writer.WriteStartElement("fendelix");
            writer.WriteAttributeString("push", push ? "true" : "false");
            writer.WriteAttributeString("qos", qos ? "true" : "false");
            if (timestamp != -1)
            {
                writer.WriteAttributeString("timestamp", timestamp.ToString());
            }
            writer.WriteEndElement();
        }


        /// <summary>
        /// Returns null unless the reader is on an item element with a jid attribute and both
        /// username and display-name children. Example: &lt;item
        /// jid="a@x"&gt;&lt;username&gt;a&lt;/username&gt;&lt;display-name&gt;A&lt;/display-name&gt;&lt;blocked/&gt;&lt;/item&gt;
        /// gives a blocked contact with no image.
        /// </summary>
        public static Contact ParseContact(XmlReader parser, bool isInRoster)
        {
            string jid = null;
            string username = null;
            string display = null;
            string image = null;
            string imageTs = null;
            bool blocked = false;


            if (!"item".Equals(parser.Name))
            {
                return null;
            }
            jid = parser.GetAttribute("jid");
            // Ends on </item>, or at end of input when the element is cut short.
            while (parser.NodeType != XmlNodeType.EndElement || !"item".Equals(parser.Name))
            {

                if (parser.EOF)
                {
                    break;
                }
                string name = parser.Name;
                if (name != null)
                {
                    switch (name)
                    {
                        case "username":
                            // These element reads move past the child, so continue skips the
                            // single Read at the bottom that handles unknown nodes.
                            username = parser.ReadElementContentAsString();
                            continue;
                        case "display-name":
                            display = parser.ReadElementContentAsString();
                            continue;
                        case "local-name":
                            // The local name is read only to move past it and is then dropped.
                            parser.ReadInnerXml();
                            continue;
                        case "pic":
                            // The ts attribute has to be read first, because reading the content
                            // moves the reader off the element.
                            imageTs = parser.GetAttribute("ts");
                            image = parser.ReadElementContentAsString();
                            continue;
                        case "blocked":
                            // The element's presence alone marks the contact blocked.
                            blocked = true;
                            parser.Read();
                            continue;
                    }
                }
                parser.Read();

            }
            if (jid == null || username == null || display == null)
            {
                return null;
            }
            return Contact.CreateContact(jid, username, display, image, imageTs, isInRoster, blocked);
        }

        /// <summary>
        /// Only jid is required: the display name may stay null and members may be empty. The m
        /// children are collected in document order, and ack-needed is true only when the attribute
        /// is exactly "1".
        /// </summary>
        public static Contact ParseGroup(XmlReader parser, bool inRoster)
        {

            string jid = null;
            string display = null;
            var members = new List<string>();

            if (!"g".Equals(parser.Name))
            {
                return null;
            }
            jid = parser.GetAttribute("jid");
            bool ackNeeded = false;
            ackNeeded = "1".Equals(parser.GetAttribute("ack-needed"));
            // An empty element has no end element, so skipping the loop keeps it from reading past
            // the group.
            if (!parser.IsEmptyElement)
            {
                while (parser.NodeType != XmlNodeType.EndElement || !"g".Equals(parser.Name))
                {
                    if (parser.EOF)
                    {
                        break;
                    }
                    string name = parser.Name;
                    if (name != null)
                    {
                        switch (name)
                        {
                            case "n":
                                display = parser.ReadElementContentAsString();
                                continue;
                            case "m":
                                members.Add(parser.ReadElementContentAsString());
                                continue;
                        }
                    }
                    parser.Read();
                    continue;
                }
            }
            if (jid == null)
            {
                return null;
            }
            return Contact.CreateGroup(jid, display, members, ackNeeded, null, inRoster);
        }

    }
}
