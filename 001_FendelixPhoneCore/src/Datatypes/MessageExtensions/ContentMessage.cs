/*
 * Holds a structured payload made of three identifiers, string, image and extra maps, and a list
 * of platform URIs, and converts it to and from flat MessageAttachment records. Create flattens it
 * into tagged attachments: Key1 names the section, Key2 the map key or URI index, and Key3 the
 * chunk number or URI field. Extract reads those same tags back from a Message, so the two methods
 * must change together. Values longer than MessageAttachment.MAX_CHAR_LENGTH are split into
 * numbered chunks and joined again on the way back. GetLaunchableUrls orders the URIs and fills in
 * ${...} placeholders from Strings and Extras.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fendelix.Phone.Core.Datatypes.MessageExtensions
{
    public class ContentMessage : MessageAttachmentStructure
    {
        /// <summary>
        /// One of the three values MeetsMinimumRequirements needs to be non-null, together with
        /// AppId and Version.
        /// </summary>
        public string Uid { get; set; }

        public const string NATIVE_CAMERA_APP_ID = "com.fendelix.ext.camera";
        public const string NATIVE_GALLERY_APP_ID = "com.fendelix.ext.gallery";

        /// <summary>
        /// Also forms the first launch URL as "fendelix-" + AppId + "://".
        /// </summary>
        public string AppId { get; set; }
        public string Version { get; set; } 
        /// <summary>
        /// Free text values that Create sends and ExpandPlaceholders consults first. "file-name",
        /// "file-size" and "allow-forward" have meaning in this class.
        /// </summary>
        public Dictionary<string, string> Strings { get; set; }
        public Dictionary<string, string> Images { get; set; }
        /// <summary>
        /// Secondary lookup for placeholders, reached either as "${x.key}" or as a plain "${key}"
        /// that Strings lacks.
        /// </summary>
        public Dictionary<string, string> Extras { get; set; }
        public List<UriContent> UriContents { get; set; }

        /// <summary>
        /// Every collection starts empty rather than null because Create, Extract and
        /// ExpandPlaceholders use them without null checks.
        /// </summary>
        public ContentMessage()
        {
            Strings = new Dictionary<string, string>();
            Images = new Dictionary<string, string>();
            Extras = new Dictionary<string, string>();
            UriContents = new List<UriContent>();
        }

        /// <summary>
        /// Create produces nothing unless this holds. Uid, AppId and Version must all be set, and a
        /// "file-name" entry is accepted only when a "file-size" entry comes with it. For example,
        /// Strings holding only "file-name" gives false, and Strings without "file-name" gives
        /// true.
        /// </summary>
        public bool MeetsMinimumRequirements
        {
            get
            {
                if ((Uid == null) || (AppId == null) || (Version == null)) return false;
                if (!Strings.ContainsKey("file-name")) return true;

                return Strings.ContainsKey("file-size");
            }
        }

        /// <summary>
        /// True only when "allow-forward" is present and equal to "true" by exact, case-sensitive
        /// comparison, so "True" or "1" gives false.
        /// </summary>
        public bool IsForwardable
        {
            get
            {
                return (Strings.ContainsKey("allow-forward") && "true".Equals(Strings["allow-forward"]));
            }
        }

        /// <summary>
        /// Sort order for launch URIs. "winphone" entries come before all others. Among entries on
        /// the same side, ascending Priority decides, and if either Priority is missing the pair
        /// counts as equal. For example, priorities 5 and 2 give 3, so the priority-2 entry sorts
        /// first.
        /// </summary>
        private static int UriComparison(UriContent x, UriContent y)
        {
            if (("winphone".Equals(x.Platform)) && (!"winphone".Equals(y.Platform)))
            {
                return -1000;
            }
            if ((!"winphone".Equals(x.Platform)) && ("winphone".Equals(y.Platform)))
            {
                return 1000;
            }
            if ((x.Priority != null) && (y.Priority != null))
            {
                return x.Priority.Value - y.Priority.Value;
            }
            return 0;
        }

        /// <summary>
        /// The scheme URL always comes first, followed by the URIs in UriComparison order with
        /// placeholders expanded.
        /// </summary>
        public List<string> GetLaunchableUrls()
        {
            List<String> launchables = new List<String>();

            launchables.Add("fendelix-" + AppId + "://");

            // Sorting a copy keeps UriContents in its stored order, which Create relies on when it
            // numbers entries by index.
            List<UriContent> uriContentListCopy = new List<UriContent>();
            uriContentListCopy.AddRange(this.UriContents);

            uriContentListCopy.Sort(ContentMessage.UriComparison);

            launchables.AddRange(uriContentListCopy.Select(uri => ExpandPlaceholders(uri.Uri)));

            return launchables;
        }

        private string ExpandPlaceholders(string uri)
        {
            var newResult = uri;
            while (true)
            {
                // Only the first "${" and the first "}" are found, each pass rescanning from the
                // start of the text.
                var start = newResult.IndexOf("${");
                var end = newResult.IndexOf("}");
                // The loop stops when no "${" remains, when the first "}" comes before it, or when
                // the braces are empty, as in "${}". Any later placeholders then stay as written.
                if (start < 0 || end <= start + 2)
                {
                    break;
                }
                var key = newResult.Substring(start + 2, end - start - 2);

                var replacement = "";
                if (Strings.ContainsKey(key))
                {
                    replacement = Strings[key];
                }
                else if (key.StartsWith("x.") && Extras.ContainsKey(key.Substring(2)))
                {
                    replacement = Extras[key.Substring(2)];
                }
                else if (Extras.ContainsKey(key))
                {
                    replacement = Extras[key];
                }


                // Splices the replacement in place of the whole "${key}" span, dropping the
                // closing brace at end.
                newResult = newResult.Substring(0, start) + replacement + ((newResult.Length == end) ? "" : newResult.Substring(end + 1));
            }


            return newResult;
        }

        /// <summary>
        /// Flattens cm into attachments that share messageId, type and flags. The order is: uid,
        /// version, appid, then Strings, Images and Extras entries, then a URI count followed by
        /// three records per URI. An object that fails MeetsMinimumRequirements yields an empty
        /// list.
        /// </summary>
        public static List<MessageAttachment> Create(string messageId, ContentMessage cm)
        {
            List<MessageAttachment> returnList = new List<MessageAttachment>();

            if (!cm.MeetsMinimumRequirements)
            {
                return returnList;
            }

            returnList.Add(new MessageAttachment {Type = MessageAttachment.MessageAttachmentType.ContentMessage, IsPartOfMessageList = true, IsUserGenerated = true, Flag = MessageAttachment.Flags.RequestDeliveryReceipt | MessageAttachment.Flags.RequestReadReceipt | MessageAttachment.Flags.RequestQos | MessageAttachment.Flags.RequestPush, MessageId = messageId,
                Key1 = "uid",
                Content = cm.Uid
            });

            returnList.Add(new MessageAttachment { Type = MessageAttachment.MessageAttachmentType.ContentMessage, IsPartOfMessageList = true, IsUserGenerated = true, Flag = MessageAttachment.Flags.RequestDeliveryReceipt | MessageAttachment.Flags.RequestReadReceipt | MessageAttachment.Flags.RequestQos | MessageAttachment.Flags.RequestPush, MessageId = messageId,
                Key1 = "version",
                Content = cm.Version
            });

            returnList.Add(new MessageAttachment { Type = MessageAttachment.MessageAttachmentType.ContentMessage, IsPartOfMessageList = true, IsUserGenerated = true, Flag = MessageAttachment.Flags.RequestDeliveryReceipt | MessageAttachment.Flags.RequestReadReceipt | MessageAttachment.Flags.RequestQos | MessageAttachment.Flags.RequestPush, MessageId = messageId,
                Key1 = "appid",
                Content = cm.AppId
            });

            foreach (string key in cm.Strings.Keys)
            {
                string val = cm.Strings[key];

                // Only values strictly longer than the limit are chunked and receive a Key3. A
                // value exactly at the limit goes out whole with no Key3, which is how Extract
                // tells the two forms apart.
                if (val.Length > MessageAttachment.MAX_CHAR_LENGTH)
                {
                    int chunkStart = 0;
                    int chunkNum = 0;

                    // Chunks are numbered from 0. For example, with a limit of 100, a
                    // 250-character value gives chunks "0", "1" and "2" of 100, 100 and 50
                    // characters.
                    while (chunkStart < val.Length)
                    {
                        returnList.Add(new MessageAttachment { Type = MessageAttachment.MessageAttachmentType.ContentMessage, IsPartOfMessageList = true, IsUserGenerated = true, Flag = MessageAttachment.Flags.RequestDeliveryReceipt | MessageAttachment.Flags.RequestReadReceipt | MessageAttachment.Flags.RequestQos | MessageAttachment.Flags.RequestPush, MessageId = messageId, 
                            Key1 = "strings",
                            Key2 = key,
                            Key3 = chunkNum.ToString(),
                            Content = val.Substring(chunkStart, Math.Min(MessageAttachment.MAX_CHAR_LENGTH, val.Length - chunkStart))
                        });

                        chunkStart += MessageAttachment.MAX_CHAR_LENGTH;
                        chunkNum++;
                    }
                }
                else
                {
                    returnList.Add(new MessageAttachment
                    {
                        Type = MessageAttachment.MessageAttachmentType.ContentMessage,
                        IsPartOfMessageList = true,
                        IsUserGenerated = true,
                        Flag = MessageAttachment.Flags.RequestDeliveryReceipt | MessageAttachment.Flags.RequestReadReceipt | MessageAttachment.Flags.RequestQos | MessageAttachment.Flags.RequestPush,
                        MessageId = messageId,    
                        Key1 = "strings",
                        Key2 = key,
                        Content = val
                    });
                }
            }

            // Same chunking scheme as Strings, tagged "images".
            foreach (string key in cm.Images.Keys)
            {
                string val = cm.Images[key];

                if (val.Length > MessageAttachment.MAX_CHAR_LENGTH)
                {
                    int chunkStart = 0;
                    int chunkNum = 0;

                    while (chunkStart < val.Length)
                    {
                        returnList.Add(new MessageAttachment { Type = MessageAttachment.MessageAttachmentType.ContentMessage, IsPartOfMessageList = true, IsUserGenerated = true, Flag = MessageAttachment.Flags.RequestDeliveryReceipt | MessageAttachment.Flags.RequestReadReceipt | MessageAttachment.Flags.RequestQos | MessageAttachment.Flags.RequestPush, MessageId = messageId,
                            Key1 = "images",
                            Key2 = key,
                            Key3 = chunkNum.ToString(),
                            Content = val.Substring(chunkStart, Math.Min(MessageAttachment.MAX_CHAR_LENGTH, val.Length - chunkStart))
                        });

                        chunkStart += MessageAttachment.MAX_CHAR_LENGTH;
                        chunkNum++;
                    }
                }
                else
                {
                    returnList.Add(new MessageAttachment { Type = MessageAttachment.MessageAttachmentType.ContentMessage, IsPartOfMessageList = true, IsUserGenerated = true, Flag = MessageAttachment.Flags.RequestDeliveryReceipt | MessageAttachment.Flags.RequestReadReceipt | MessageAttachment.Flags.RequestQos | MessageAttachment.Flags.RequestPush, MessageId = messageId,
                        Key1 = "images",
                        Key2 = key,
                        Content = val
                    });
                }
            }

            
            // Same chunking scheme as Strings, tagged "extras".
            foreach (string key in cm.Extras.Keys)
            {
                string val = cm.Extras[key];

                if (val.Length > MessageAttachment.MAX_CHAR_LENGTH)
                {
                    int chunkStart = 0;
                    int chunkNum = 0;

                    while (chunkStart < val.Length)
                    {
                        returnList.Add(new MessageAttachment { Type = MessageAttachment.MessageAttachmentType.ContentMessage, IsPartOfMessageList = true, IsUserGenerated = true, Flag = MessageAttachment.Flags.RequestDeliveryReceipt | MessageAttachment.Flags.RequestReadReceipt | MessageAttachment.Flags.RequestQos | MessageAttachment.Flags.RequestPush, MessageId = messageId,
                            Key1 = "extras",
                            Key2 = key,
                            Key3 = chunkNum.ToString(),
                            Content = val.Substring(chunkStart, Math.Min(MessageAttachment.MAX_CHAR_LENGTH, val.Length - chunkStart))
                        });

                        chunkStart += MessageAttachment.MAX_CHAR_LENGTH;
                        chunkNum++;
                    }
                }
                else
                {
                    returnList.Add(new MessageAttachment { Type = MessageAttachment.MessageAttachmentType.ContentMessage, IsPartOfMessageList = true, IsUserGenerated = true, Flag = MessageAttachment.Flags.RequestDeliveryReceipt | MessageAttachment.Flags.RequestReadReceipt | MessageAttachment.Flags.RequestQos | MessageAttachment.Flags.RequestPush, MessageId = messageId,
                        Key1 = "extras",
                        Key2 = key,
                        Content = val
                    });
                }
            }

            // Extract reads URIs only when exactly one record carries this count, and then uses it
            // as the number of indexes to look up.
            returnList.Add(new MessageAttachment { Type = MessageAttachment.MessageAttachmentType.ContentMessage, IsPartOfMessageList = true, IsUserGenerated = true, Flag = MessageAttachment.Flags.RequestDeliveryReceipt | MessageAttachment.Flags.RequestReadReceipt | MessageAttachment.Flags.RequestQos | MessageAttachment.Flags.RequestPush, MessageId = messageId,  
                Key1 = "uricontentnum",
                Content = cm.UriContents.Count.ToString()
            });

            // Each URI produces exactly three records (platform, uri, priority) under its index in
            // Key2. Extract drops an index that does not have exactly three.
            for (int index = 0; index < cm.UriContents.Count; index++)
            {
                returnList.Add(new MessageAttachment { Type = MessageAttachment.MessageAttachmentType.ContentMessage, IsPartOfMessageList = true, IsUserGenerated = true, Flag = MessageAttachment.Flags.RequestDeliveryReceipt | MessageAttachment.Flags.RequestReadReceipt | MessageAttachment.Flags.RequestQos | MessageAttachment.Flags.RequestPush, MessageId = messageId,   
                    Key1 = "uricontent",
                    Key2 = index.ToString(),
                    Key3 = "platform",
                    Content = cm.UriContents.ElementAt(index).Platform
                });

                returnList.Add(new MessageAttachment { Type = MessageAttachment.MessageAttachmentType.ContentMessage, IsPartOfMessageList = true, IsUserGenerated = true, Flag = MessageAttachment.Flags.RequestDeliveryReceipt | MessageAttachment.Flags.RequestReadReceipt | MessageAttachment.Flags.RequestQos | MessageAttachment.Flags.RequestPush, MessageId = messageId,   
                    Key1 = "uricontent", 
                    Key2 = index.ToString(),
                    Key3 = "uri",
                    Content = cm.UriContents.ElementAt(index).Uri
                });

                returnList.Add(new MessageAttachment { Type = MessageAttachment.MessageAttachmentType.ContentMessage, IsPartOfMessageList = true, IsUserGenerated = true, Flag = MessageAttachment.Flags.RequestDeliveryReceipt | MessageAttachment.Flags.RequestReadReceipt | MessageAttachment.Flags.RequestQos | MessageAttachment.Flags.RequestPush, MessageId = messageId,   
                    Key1 = "uricontent",
                    Key2 = index.ToString(),
                    Key3 = "priority",
                    // A missing priority is written as "null", the text Extract skips.
                    Content = cm.UriContents.ElementAt(index).Priority == null ? "null" : cm.UriContents.ElementAt(index).Priority.ToString()
                });
            }

            return returnList;
        }

        /// <summary>
        /// Rebuilds a ContentMessage from the attachments of type ContentMessage. It returns null
        /// when there are none, or when the URI count or a priority fails Int32.Parse. It does not
        /// check MeetsMinimumRequirements, so a partial object can come back.
        /// </summary>
        public static ContentMessage Extract(Message message)
        {
            IEnumerable<MessageAttachment> contentMessageNodes = message.Attachments.Where(ma => ma.Type == MessageAttachment.MessageAttachmentType.ContentMessage);

            ContentMessage returnMessage = new ContentMessage();

            if (contentMessageNodes.Count() > 0)
            {
                IEnumerable<MessageAttachment> uricontentnums = contentMessageNodes.Where(ma => "uricontentnum".Equals(ma.Key1));

                // With no count record, or more than one, URIs are skipped and the rest is still
                // rebuilt.
                if (uricontentnums.Count() == 1)
                {
                    try
                    {
                        int uricontentnum = Int32.Parse(uricontentnums.ElementAt(0).Content);

                        for (int i = 0; i < uricontentnum; i++)
                        {
                            // i is read as the loop runs, because Count and the foreach below
                            // evaluate the query inside the same iteration.
                            IEnumerable<MessageAttachment> uricontents = contentMessageNodes.Where(ma => "uricontent".Equals(ma.Key1) && i.ToString().Equals(ma.Key2));

                            // An index whose three records are not all present, or that has
                            // extras, is skipped. Later indexes are still tried.
                            if (uricontents.Count() == 3)
                            {
                                UriContent uriContent = new UriContent();

                                foreach (MessageAttachment ma in uricontents)
                                {
                                    if ("platform".Equals(ma.Key3))
                                    {
                                        uriContent.Platform = ma.Content;
                                    }
                                    else if ("uri".Equals(ma.Key3))
                                    {
                                        uriContent.Uri = ma.Content;
                                    }
                                    else if (("priority".Equals(ma.Key3)) && (!"null".Equals(ma.Content)))
                                    {
                                        uriContent.Priority = Int32.Parse(ma.Content);
                                    }
                                }

                                returnMessage.UriContents.Add(uriContent);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        return null;
                    }


                }

                // Fields are set in attachment order, so a repeated uid, version or appid record
                // leaves the last one's content.
                foreach (MessageAttachment ma in contentMessageNodes)
                {
                    if ("uid".Equals(ma.Key1))
                    {
                        returnMessage.Uid = ma.Content;
                    }
                    else if ("version".Equals(ma.Key1))
                    {
                        returnMessage.Version = ma.Content;
                    }
                    else if ("appid".Equals(ma.Key1))
                    {
                        returnMessage.AppId = ma.Content;
                    }
                    else if ("strings".Equals(ma.Key1))
                    {
                        // Once a key holds a value, any later records for it are ignored. This
                        // lets the first chunk seen rebuild the whole value while its sibling
                        // chunks are skipped.
                        if (!returnMessage.Strings.ContainsKey(ma.Key2))
                        {
                            if (ma.Key3 == null)
                            {
                                returnMessage.Strings.Add(ma.Key2, ma.Content);
                            }
                            else
                            {
                                int chunkNum = 0;
                                string val = "";

                                // Joins chunks "0", "1", … in order and stops at the first number
                                // that is missing or appears more than once. A value whose chunk
                                // "0" is absent therefore comes back empty.
                                while (true)
                                {
                                    IEnumerable<MessageAttachment> chunks = contentMessageNodes.Where(ma2 => "strings".Equals(ma2.Key1) && ma.Key2.Equals(ma2.Key2) && (chunkNum.ToString().Equals(ma2.Key3)));
                                    if (chunks.Count() != 1)
                                    {
                                        break;
                                    }
                                    val += chunks.ElementAt(0).Content;
                                    chunkNum++;
                                }

                                // An empty join adds no entry, so each further chunk record for
                                // this key repeats the search.
                                if (val.Length > 0)
                                {
                                    returnMessage.Strings.Add(ma.Key2, val);
                                }
                            }
                        }
                    }
                    else if ("images".Equals(ma.Key1))
                    {
                        // Same rebuilding rules as Strings, for the "images" section.
                        if (!returnMessage.Images.ContainsKey(ma.Key2))
                        {
                            if (ma.Key3 == null)
                            {
                                returnMessage.Images.Add(ma.Key2, ma.Content);
                            }
                            else
                            {
                                int chunkNum = 0;
                                string val = "";

                                while (true)
                                {
                                    IEnumerable<MessageAttachment> chunks = contentMessageNodes.Where(ma2 => "images".Equals(ma2.Key1) && ma.Key2.Equals(ma2.Key2) && (chunkNum.ToString().Equals(ma2.Key3)));
                                    if (chunks.Count() != 1)
                                    {
                                        break;
                                    }
                                    val += chunks.ElementAt(0).Content;
                                    chunkNum++;
                                }

                                if (val.Length > 0)
                                {
                                    returnMessage.Images.Add(ma.Key2, val);
                                }
                            }
                        }
                    }
                    else if ("extras".Equals(ma.Key1))
                    {
                        // Same rebuilding rules as Strings, for the "extras" section.
                        if (!returnMessage.Extras.ContainsKey(ma.Key2))
                        {
                            if (ma.Key3 == null)
                            {
                                returnMessage.Extras.Add(ma.Key2, ma.Content);
                            }
                            else
                            {
                                int chunkNum = 0;
                                string val = "";

                                while (true)
                                {
                                    IEnumerable<MessageAttachment> chunks = contentMessageNodes.Where(ma2 => "extras".Equals(ma2.Key1) && ma.Key2.Equals(ma2.Key2) && (chunkNum.ToString().Equals(ma2.Key3)));
                                    if (chunks.Count() != 1)
                                    {
                                        break;
                                    }
                                    val += chunks.ElementAt(0).Content;
                                    chunkNum++;
                                }

                                if (val.Length > 0)
                                {
                                    returnMessage.Extras.Add(ma.Key2, val);
                                }
                            }
                        }
                    }
                }

                return returnMessage;
            }

            return null;
        }
    }
}
