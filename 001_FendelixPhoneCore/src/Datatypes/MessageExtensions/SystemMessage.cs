/*
 * Converts a system message body to and from a message's attachment list. Create wraps the body in
 * a single attachment of the system-message type that is not user-generated and is tied to the
 * message id. Extract reverses this by searching the message's attachments for that type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fendelix.Phone.Core.Datatypes.MessageExtensions
{
    public class SystemMessage : MessageAttachmentStructure
    {
        public string Body { get; set; }

        public static List<MessageAttachment> Create(string messageId, SystemMessage sym)
        {
            return new List<MessageAttachment>()
            {
                new MessageAttachment{
                    Type = MessageAttachment.MessageAttachmentType.SystemMessage,
                    IsPartOfMessageList = true,
                    IsUserGenerated = false,
                    Flag = 0,
                    MessageId = messageId,
                    Content = sym.Body
                }  
            };
        }

        public static SystemMessage Extract(Message message)
        {
            var systemMessages = from MessageAttachment ma in message.Attachments
                                 where ma.Type == MessageAttachment.MessageAttachmentType.SystemMessage
                                 select ma;

            // A result comes back only when there is exactly one system-message attachment; none
            // or several give null. Count runs the query once and ElementAt runs it again.
            if (systemMessages.Count() == 1)
                return new SystemMessage()
                {
                    Body = systemMessages.ElementAt(0).Content
                };
            else
                return null;
        }
    }
}
