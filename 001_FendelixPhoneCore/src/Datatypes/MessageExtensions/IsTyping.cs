/*
 * Turns a typing indicator into message attachments and back. Create wraps the flag in a one-item
 * list holding an IsTyping attachment whose content is the text true or false. Extract looks for
 * IsTyping attachments on a message and rebuilds the flag from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;

namespace Fendelix.Phone.Core.Datatypes.MessageExtensions
{
    public class IsTyping : MessageAttachmentStructure
    {
        public bool Typing { get; set; }

        public static List<MessageAttachment> Create(string messageId, IsTyping it)
        {
            return new List<MessageAttachment>
                       {
                           new MessageAttachment
                               {
                                   Type = MessageAttachment.MessageAttachmentType.IsTyping,
                                   IsPartOfMessageList = false,
                                   IsUserGenerated = true,
                                   Flag = 0,
                                   MessageId = messageId,
                                   Content = it.Typing ? "true" : "false"
                               }
                       };
        }

        /// <summary>
        /// Returns null unless exactly one IsTyping attachment is present, so two conflicting
        /// indicators give null rather than a guess. Content other than exactly "true" reads as
        /// false.
        /// </summary>
        public static IsTyping Extract(Message message)
        {
            var typingAttachments =
                message.Attachments.Where(
                    ma => ma.Type == MessageAttachment.MessageAttachmentType.IsTyping);
            if (typingAttachments.Count() == 1)
            {
                return new IsTyping
                           {
                               Typing = typingAttachments.ElementAt(0).Content.Equals("true")
                           };
            }
            return null;
        }
    }
}
