using System;
using System.Collections.Generic;
using System.Linq;

namespace Fendelix.Phone.Core.Datatypes.MessageExtensions
{
    /// <summary>
    /// A status line about a user, such as a change of name, shown in the message list and
    /// attributed to Jid.
    /// </summary>
    public class StatusMessage : MessageAttachmentStructure
    {
        public string Jid { get; set; }
        public string Body { get; set; }

        /// <summary>
        /// Wraps the status as a single attachment shown in the message list and marked as not
        /// user generated. The jid goes in Key1 and the text in Content.
        /// </summary>
        public static List<MessageAttachment> Create(string messageId, StatusMessage sm)
        {
            return new List<MessageAttachment>()
            {
                new MessageAttachment{
                    Type = MessageAttachment.MessageAttachmentType.StatusMessage,
                    IsPartOfMessageList = true,
                    IsUserGenerated = false,
                    Flag = 0,
                    MessageId = messageId,
                    Key1 = sm.Jid,
                    Content = sm.Body
                }
            };
        }

        /// <summary>
        /// Returns null when the message has no status attachment or more than one.
        /// </summary>
        public static StatusMessage Extract(Message message)
        {
            var statusMessages = from MessageAttachment ma in message.Attachments
                                 where ma.Type == MessageAttachment.MessageAttachmentType.StatusMessage
                                 select ma;

            if (statusMessages.Count() == 1)
                return new StatusMessage()
                {
                    Jid = statusMessages.ElementAt(0).Key1,
                    Body = statusMessages.ElementAt(0).Content
                };
            else
                return null;
        }
    }
}
