/*
 * Converts a Conversation to and from a tagged binary record. WriteTo stores each of its fifteen
 * properties under a fixed numeric tag through BinaryFormatWriter. ReadFrom asks
 * BinaryFormatReader for the same tags and builds a new Conversation from the values. The Format
 * enum is the only link between the two methods, so both must use the same tag for each property.
 */
using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.Core.Storage
{
    public class ConversationBinaryFormat
    {
        /// <summary>
        /// These numbers are passed to the writer and the reader to identify each field. Changing
        /// an existing number makes ReadFrom look up a different field than the one older data was
        /// written under, so a new property needs a new number.
        /// </summary>
        private enum Format
        {
            Identifier = 1,
            LastUpdated = 2,
            CreationTimestamp = 3,
            SortingTimestamp = 4,
            HasLastMessage = 5,
            LastMessageId = 6,
            LastMessageCorrespondent = 7,
            LastMessageString = 8,
            LastMessagePicture = 9,
            Picture = 10,
            LastMessageReadState = 11,
            LastMessageOutgoing = 12,
            LastMessageTimestamp = 13,
            IsUnread = 14,
            ShowConversation = 15,
        }

        /// <summary>
        /// Every property goes through WriteField with its tag, and LastMessageReadState is the
        /// only value converted before writing.
        /// </summary>
        public static void WriteTo(Conversation convo, BinaryFormatWriter writer)
        {
            writer.WriteField((int)Format.Identifier, convo.Identifier);
            writer.WriteField((int)Format.LastUpdated, convo.LastUpdated);
            writer.WriteField((int)Format.CreationTimestamp, convo.CreationTimestamp);
            writer.WriteField((int)Format.SortingTimestamp, convo.SortingTimestamp);
            writer.WriteField((int)Format.HasLastMessage, convo.HasLastMessage);
            writer.WriteField((int)Format.LastMessageId, convo.LastMessageId);
            writer.WriteField((int)Format.LastMessageCorrespondent, convo.LastMessageCorrespondent);
            writer.WriteField((int)Format.LastMessageString, convo.LastMessageString);
            writer.WriteField((int)Format.LastMessagePicture, convo.LastMessagePicture);
            writer.WriteField((int)Format.Picture, convo.Picture);
            // The read-state enum is stored as its int value, and ReadFrom casts it back.
            writer.WriteField((int)Format.LastMessageReadState, (int)convo.LastMessageReadState);
            writer.WriteField((int)Format.LastMessageOutgoing, convo.LastMessageOutgoing);
            writer.WriteField((int)Format.LastMessageTimestamp, convo.LastMessageTimestamp);
            writer.WriteField((int)Format.IsUnread, convo.IsUnread);
            writer.WriteField((int)Format.ShowConversation, convo.ShowConversation);
        }

        public static Conversation ReadFrom(BinaryFormatReader reader)
        {
            Conversation convo = null;

            // Each value is read by its tag with a getter whose type matches what WriteTo wrote:
            // string, long, bool or int.
            string identifier = reader.GetFieldString((int)Format.Identifier);
            long lastUpdated = reader.GetFieldLong((int)Format.LastUpdated);
            long creationTimestamp = reader.GetFieldLong((int)Format.CreationTimestamp);
            long sortingTimestamp = reader.GetFieldLong((int)Format.SortingTimestamp);
            bool hasLastMessage = reader.GetFieldBool((int)Format.HasLastMessage);
            string lastMessageId = reader.GetFieldString((int)Format.LastMessageId);
            string lastMessageCorrespondent = reader.GetFieldString((int)Format.LastMessageCorrespondent);
            string lastMessageString = reader.GetFieldString((int)Format.LastMessageString);
            bool lastMessagePicture = reader.GetFieldBool((int)Format.LastMessagePicture);
            string picture = reader.GetFieldString((int)Format.Picture);
            // The cast does not check the number, so an int that matches no MessageState member
            // becomes an unnamed enum value instead of raising an error.
            Message.MessageState state = (Message.MessageState)reader.GetFieldInt((int)Format.LastMessageReadState);
            bool lastMessageOutgoing = reader.GetFieldBool((int)Format.LastMessageOutgoing);
            long lastMessageTimestamp = reader.GetFieldLong((int)Format.LastMessageTimestamp);
            bool isUnread = reader.GetFieldBool((int)Format.IsUnread);
            bool showConversation = reader.GetFieldBool((int)Format.ShowConversation);

            // The object is created only after all fields have been read, so if a getter throws,
            // no partly filled conversation is returned.
            convo = new Conversation() 
            {
                Identifier = identifier,
                LastUpdated = lastUpdated,
                CreationTimestamp = creationTimestamp,
                SortingTimestamp = sortingTimestamp,
                HasLastMessage = hasLastMessage,
                LastMessageId = lastMessageId,
                LastMessageCorrespondent = lastMessageCorrespondent,
                LastMessageString = lastMessageString,
                LastMessagePicture = lastMessagePicture,
                Picture = picture,
                LastMessageReadState = state,
                LastMessageOutgoing = lastMessageOutgoing,
                LastMessageTimestamp = lastMessageTimestamp,
                IsUnread = isUnread,
                ShowConversation = showConversation,
            };

            return convo;
        }
    }
}
