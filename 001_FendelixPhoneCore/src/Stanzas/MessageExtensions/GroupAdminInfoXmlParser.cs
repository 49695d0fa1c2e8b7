/*
 * Reads one group-change element and returns it as message attachments through
 * GroupAdminInfo.Create. The reader must sit on a g start element. Its jid and ack-needed
 * attributes are read, then the children are walked until the closing g: n gives the group name, c
 * and m add members, and l removes them. The reader is left past the end of g. When the reader is
 * not on g, or g has no jid, an empty list is returned; in the first case the reader is not moved.
 */
#region

using System.Collections.Generic;
using System.Xml;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;

#endregion

namespace Fendelix.Phone.Core.Stanzas.MessageExtensions
{
    public class GroupAdminInfoXmlParser : MessageAttachmentXmlParser
    {
        public List<MessageAttachment> Parse(XmlReader reader, string messageId)
        {
            string groupJid = null;
            var added = new List<string>();
            var removed = new List<string>();
            string groupName = null;
            // True only when ack-needed is exactly "1"; any other value or a missing attribute
            // gives false.
            bool requireAck = false;

            // A c value is both recorded here and added to the added list; with several c elements
            // the last one wins.
            string changedCreator = null;

            // read the Cs, Ms, Ls, N, and process as we go.
            if ("g".Equals(reader.Name) && (reader.NodeType == XmlNodeType.Element))
            {
                groupJid = reader.GetAttribute("jid");
                requireAck = "1".Equals(reader.GetAttribute("ack-needed"));

                // A self-closing g has no end tag, so a single Read moves past it.
                if (reader.IsEmptyElement)
                {
                    reader.Read();
                }
                else
                {
                    while (((reader.NodeType != XmlNodeType.EndElement) || !"g".Equals(reader.Name)) && !reader.EOF)
                    {
                        switch (reader.Name)
                        {
                            case "n":
                                groupName = reader.ReadElementContentAsString();
                                break;
                            case "c":
                                changedCreator = reader.ReadElementContentAsString();
                                added.Add(changedCreator);
                                break;
                            case "m":
                                added.Add(reader.ReadElementContentAsString());
                                break;
                            case "l":
                                removed.Add(reader.ReadElementContentAsString());
                                break;
                            default:
                                // Unknown nodes are stepped over one at a time, while the named
                                // cases consume their whole element, so each pass moves the reader
                                // forward.
                                reader.Read();
                                break;
                        }
                    }
                    // Consumes the closing g only when the loop stopped on it rather than at end
                    // of input.
                    if ((reader.NodeType == XmlNodeType.EndElement) && "g".Equals(reader.Name))
                    {
                        reader.Read();
                    }
                }
            }

            // We were not able to determine the admin status.
            if (groupJid == null)
            {
                return new List<MessageAttachment>();
            }

            return GroupAdminInfo.Create(messageId,
                                         new GroupAdminInfo
                                             {
                                                 Added = added,
                                                 Removed = removed,
                                                 GroupName = groupName,
                                                 Creator = changedCreator,
                                                 Id = groupJid,
                                                 RequireAck = requireAck
                                             });
        }
    }
}
