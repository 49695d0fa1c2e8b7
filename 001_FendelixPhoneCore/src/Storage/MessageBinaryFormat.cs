/*
 * Converts a Message to and from tagged fields of a BinaryFormatWriter and BinaryFormatReader.
 * Each message field is written under its Format number. The attachments are written as a list
 * under the Attachments tag, with WriteAttachment handling each item by MessageAttachmentFormat
 * numbers. ReadFrom and ReadAttachment look fields up by the same numbers, so the write and read
 * sides agree only while both enums keep their values. Reading builds the Message from its
 * constructor arguments first, then sets the remaining properties and appends the attachments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;

namespace Fendelix.Phone.Core.Storage
{
    public class MessageBinaryFormat
    {
        #region Message binary format version 1


        /// <summary>
        /// These numbers are the field tags stored with the data; renumbering a member makes
        /// ReadFrom look up a different tag than the one the value was written under.
        /// </summary>
        private enum Format : int
        {
            BinId = 1,
            CorrespondentId = 2,
            Outgoing = 3,
            ReadState = 4,
            Uid = 5,
            RequestReadReceipt = 6,
            Timestamp = 7,
            AddedTimestamp = 8,
            Attachments = 9,
        }

        /// <summary>
        /// Serializes a message to the BinaryFormatWriter
        /// </summary>
        public static void WriteTo(Message message, BinaryFormatWriter writer)
        {
            writer.WriteField((int)Format.BinId, message.BinId);
            writer.WriteField((int)Format.CorrespondentId, message.CorrespondentId);
            writer.WriteField((int)Format.Outgoing, message.Outgoing);
            // The state is stored as its int value and cast back in ReadFrom, so MessageState
            // members must also keep their numbers.
            writer.WriteField((int)Format.ReadState, (int)message.ReadState);
            writer.WriteField((int)Format.Uid, message.Uid);
            writer.WriteField((int)Format.RequestReadReceipt, message.RequestReadReceipt);
            writer.WriteField((int)Format.Timestamp, message.Timestamp);
            writer.WriteField((int)Format.AddedTimestamp, message.AddedTimestamp);
            // WriteAttachment is passed as the per-item writer for the list.
            writer.WriteFieldList<MessageAttachment>((int)Format.Attachments, message.Attachments, WriteAttachment);
        }

        /// <summary>
        /// Deserializes a message from the BinaryFormatReader
        /// </summary>
        public static Message ReadFrom(BinaryFormatReader reader)
        {
            Message readMessage = null;
            string bid = reader.GetFieldString((int)Format.BinId);
            string corrId = reader.GetFieldString((int)Format.CorrespondentId);
            bool outgoing = reader.GetFieldBool((int)Format.Outgoing);
            Message.MessageState state = (Message.MessageState)reader.GetFieldInt((int)Format.ReadState);
            string uid = reader.GetFieldString((int)Format.Uid);
            bool requestReadReceipt = reader.GetFieldBool((int)Format.RequestReadReceipt);
            DateTime timestamp = reader.GetFieldDateTime((int)Format.Timestamp);
            DateTime added = reader.GetFieldDateTime((int)Format.AddedTimestamp);

            // The constructor takes bid, corrId, outgoing, uid, timestamp and state in that order,
            // which differs from the tag order.
            readMessage = new Message(bid, corrId, outgoing, uid, timestamp, state);

            // Set after construction because the Message constructor takes neither the added
            // timestamp nor the read-receipt request.
            readMessage.AddedTimestamp = added;
            readMessage.RequestReadReceipt = requestReadReceipt;

            // Deserialize the extensions/attachments
            var readAttachments = reader.GetFieldList<MessageAttachment>((int)Format.Attachments, ReadAttachment);
            // Read attachments are appended to the list the new Message already holds rather than
            // replacing it.
            readMessage.Attachments.AddRange(readAttachments);

            return readMessage;
        }

        #endregion Message binary format version 1


        #region Message Attachment format v1


        /// <summary>
        /// Message attachment format
        /// </summary>
        private enum MessageAttachmentFormat : int
        {
            Type = 1,
            IsPartOfMessageList = 2,
            IsUserGenerated = 3,
            Flag = 4,
            MessageId = 5,
            Key1 = 6,
            Key2 = 7,
            Key3 = 8,
            Content = 9,
        }

        /// <summary>
        /// Serializes an attachment to the BinaryFormatWriter
        /// </summary>
        private static void WriteAttachment(MessageAttachment attachment, BinaryFormatWriter writer)
        {
            writer.WriteField((int)MessageAttachmentFormat.Type, (int)attachment.Type);
            writer.WriteField((int)MessageAttachmentFormat.IsPartOfMessageList, attachment.IsPartOfMessageList);
            writer.WriteField((int)MessageAttachmentFormat.IsUserGenerated, attachment.IsUserGenerated);
            // Flags are widened to long for storage; ReadAttachment reads a long and narrows it
            // through int before casting back.
            writer.WriteField((int)MessageAttachmentFormat.Flag, (long)attachment.Flag);
            writer.WriteField((int)MessageAttachmentFormat.MessageId, attachment.MessageId);
            writer.WriteField((int)MessageAttachmentFormat.Key1, attachment.Key1);
            writer.WriteField((int)MessageAttachmentFormat.Key2, attachment.Key2);
            writer.WriteField((int)MessageAttachmentFormat.Key3, attachment.Key3);
            writer.WriteField((int)MessageAttachmentFormat.Content, attachment.Content);
        }

        /// <summary>
        /// Deserializes an attachment from the BinaryFormatReader
        /// </summary>
        private static MessageAttachment ReadAttachment(BinaryFormatReader reader)
        {
                // Each value is cast back to the type WriteAttachment stored it as: Type from int,
                // Flag from long through int.
                var type = (MessageAttachment.MessageAttachmentType)reader.GetFieldInt((int)MessageAttachmentFormat.Type);
                var isPartOfMessageList = reader.GetFieldBool((int)MessageAttachmentFormat.IsPartOfMessageList);
                var isUserGenerated = reader.GetFieldBool((int)MessageAttachmentFormat.IsUserGenerated);
                var flag = (MessageAttachment.Flags)(int)reader.GetFieldLong((int)MessageAttachmentFormat.Flag);
                var messageId = reader.GetFieldString((int)MessageAttachmentFormat.MessageId);
                var key1 = reader.GetFieldString((int)MessageAttachmentFormat.Key1);
                var key2 = reader.GetFieldString((int)MessageAttachmentFormat.Key2);
                var key3 = reader.GetFieldString((int)MessageAttachmentFormat.Key3);
                var content = reader.GetFieldString((int)MessageAttachmentFormat.Content);

                // All values are read before construction and then set together through the object
                // initializer.
                var attachment = new MessageAttachment()
                {
                    Type = type,
                    IsPartOfMessageList = isPartOfMessageList,
                    IsUserGenerated = isUserGenerated,
                    Flag = flag,
                    MessageId = messageId,
                    Key1 = key1,
                    Key2 = key2,
                    Key3 = key3,
                    Content = content,
                };

                return attachment;
        }


        #endregion Message Attachment format v1

    }
}
