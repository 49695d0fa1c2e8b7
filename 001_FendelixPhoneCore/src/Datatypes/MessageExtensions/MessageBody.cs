/*
 * Converts between a plain-text message body and the attachment list a message carries. Create
 * wraps the body in one attachment of the MessageBody type. Extract reads the first such
 * attachment back out of a Message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fendelix.Phone.Core.Datatypes.MessageExtensions
{
    public class MessageBody:MessageAttachmentStructure
    {
        public String Body { get; set; }

        public static List<MessageAttachment> Create(string messageId, MessageBody mb)
        {
            return new List<MessageAttachment>()
                           {
                               new MessageAttachment()
                                   {
                                       // The body attachment is marked user-generated and part of
                                       // the message list. It requests delivery receipts, read
                                       // receipts, QoS and push.
                                       Type = MessageAttachment.MessageAttachmentType.MessageBody,
                                       IsPartOfMessageList = true,
                                       IsUserGenerated = true,
                                       Flag =
                                           MessageAttachment.Flags.RequestDeliveryReceipt |
                                           MessageAttachment.Flags.RequestReadReceipt |
                                           MessageAttachment.Flags.RequestQos | MessageAttachment.Flags.RequestPush,
                                       MessageId = messageId,
                                       Content = mb.Body
                                   }
                           };
        }

        public static MessageBody Extract(Message message)
        {
            var body =
                message.Attachments.Where(
                    ma => ma.Type == MessageAttachment.MessageAttachmentType.MessageBody);
            // Returns null when the message has no body attachment; if several exist, only the
            // first one's content is used.
            if (body.Count() >= 1)
            {
                return new MessageBody() { Body = body.ElementAt(0).Content };
            }
            else
            {
                return null;
            }
        }
    }
    }
