using System;
using System.Collections.Generic;
using System.Xml;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;

namespace Fendelix.Phone.Core.Stanzas.MessageExtensions
{
    /// <summary>
    /// Reads and writes a ContentMessage (a picture or other app content) as one element:
    /// <code>
    /// &lt;content id="UID" app-id="APPID" version="VERSION"&gt;
    ///   &lt;strings&gt;&lt;item key="KEY"&gt;VALUE&lt;/item&gt;...&lt;/strings&gt;
    ///   &lt;images&gt;&lt;item key="KEY"&gt;BASE64&lt;/item&gt;...&lt;/images&gt;
    ///   &lt;extras&gt;&lt;item key="KEY"&gt;VALUE&lt;/item&gt;...&lt;/extras&gt;
    ///   &lt;uris&gt;&lt;uri platform="PLATFORM" priority="N"&gt;URI&lt;/uri&gt;...&lt;/uris&gt;
    /// &lt;/content&gt;
    /// </code>
    /// The writer leaves out an attribute whose value is null (priority included) and writes all
    /// four sections, empty ones as &lt;strings /&gt; and so on. The reader accepts the sections in
    /// any order or missing, skips unknown elements and items without a key, and keeps the last
    /// value of a repeated key. A picture's full-size address goes in the strings as
    /// &lt;item key="file-url"&gt;URL&lt;/item&gt;.
    /// </summary>
    public class ContentMessageXmlHelper : MessageAttachmentXmlParser, MessageAttachmentXmlWriter
    {
        public void Write(XmlWriter writer, MessageAttachmentStructure attachment)
        {
            // The structure must be a ContentMessage. Anything else gives null and fails on the
            // first read.
            ContentMessage content = attachment as ContentMessage;

            writer.WriteStartElement("content");
            WriteAttributeIfSet(writer, "id", content.Uid);
            WriteAttributeIfSet(writer, "app-id", content.AppId);
            WriteAttributeIfSet(writer, "version", content.Version);

            WriteItems(writer, "strings", content.Strings);
            WriteItems(writer, "images", content.Images);
            WriteItems(writer, "extras", content.Extras);

            writer.WriteStartElement("uris");
            foreach (UriContent uri in content.UriContents)
            {
                writer.WriteStartElement("uri");
                WriteAttributeIfSet(writer, "platform", uri.Platform);
                if (uri.Priority != null)
                {
                    writer.WriteAttributeString("priority", uri.Priority.Value.ToString());
                }
                writer.WriteString(uri.Uri ?? string.Empty);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        private static void WriteAttributeIfSet(XmlWriter writer, string name, string value)
        {
            if (value != null)
            {
                writer.WriteAttributeString(name, value);
            }
        }

        private static void WriteItems(XmlWriter writer, string section, Dictionary<string, string> items)
        {
            writer.WriteStartElement(section);
            foreach (KeyValuePair<string, string> item in items)
            {
                writer.WriteStartElement("item");
                writer.WriteAttributeString("key", item.Key);
                writer.WriteString(item.Value ?? string.Empty);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader on the content start tag and leaves it after the matching end tag.
        /// Anything else gives an empty list and is not consumed. The attachments come from
        /// ContentMessage.Create, so content that misses its minimum requirements gives none.
        /// </summary>
        public List<MessageAttachment> Parse(XmlReader reader, string messageId)
        {
            if (!"content".Equals(reader.Name) || reader.NodeType != XmlNodeType.Element)
            {
                return new List<MessageAttachment>();
            }

            ContentMessage content = new ContentMessage();
            content.Uid = reader.GetAttribute("id");
            content.AppId = reader.GetAttribute("app-id");
            content.Version = reader.GetAttribute("version");

            if (reader.IsEmptyElement)
            {
                reader.Read();
            }
            else
            {
                reader.Read();
                while (!reader.EOF && !(reader.NodeType == XmlNodeType.EndElement && "content".Equals(reader.Name)))
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.Name)
                        {
                            case "strings":
                                ReadItems(reader, content.Strings);
                                continue;
                            case "images":
                                ReadItems(reader, content.Images);
                                continue;
                            case "extras":
                                ReadItems(reader, content.Extras);
                                continue;
                            case "uris":
                                ReadUris(reader, content.UriContents);
                                continue;
                            default:
                                reader.Skip();
                                continue;
                        }
                    }
                    reader.Read();
                }
                // Consumes </content> so the caller resumes at the next child of the message.
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    reader.Read();
                }
            }

            return ContentMessage.Create(messageId, content);
        }

        /// <summary>
        /// Reads one section of item elements into items and leaves the reader after the section.
        /// </summary>
        private static void ReadItems(XmlReader reader, Dictionary<string, string> items)
        {
            string section = reader.Name;
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (!reader.EOF && !(reader.NodeType == XmlNodeType.EndElement && section.Equals(reader.Name)))
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    string key = "item".Equals(reader.Name) ? reader.GetAttribute("key") : null;
                    if (key != null)
                    {
                        // Reads the text and moves past the item's end tag; <item key="k"/>
                        // gives "".
                        items[key] = reader.ReadElementContentAsString();
                    }
                    else
                    {
                        reader.Skip();
                    }
                    continue;
                }
                reader.Read();
            }
            if (reader.NodeType == XmlNodeType.EndElement)
            {
                reader.Read();
            }
        }

        /// <summary>
        /// Reads the uri elements of the uris section, in order, and leaves the reader after the
        /// section. A priority that is missing or not a number is null.
        /// </summary>
        private static void ReadUris(XmlReader reader, List<UriContent> uris)
        {
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (!reader.EOF && !(reader.NodeType == XmlNodeType.EndElement && "uris".Equals(reader.Name)))
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if ("uri".Equals(reader.Name))
                    {
                        UriContent uri = new UriContent();
                        uri.Platform = reader.GetAttribute("platform");
                        int priority;
                        if (Int32.TryParse(reader.GetAttribute("priority"), out priority))
                        {
                            uri.Priority = priority;
                        }
                        uri.Uri = reader.ReadElementContentAsString();
                        uris.Add(uri);
                    }
                    else
                    {
                        reader.Skip();
                    }
                    continue;
                }
                reader.Read();
            }
            if (reader.NodeType == XmlNodeType.EndElement)
            {
                reader.Read();
            }
        }
    }
}
