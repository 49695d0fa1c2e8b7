/*
 * Local database row for one attachment of a message, mapped with LINQ to SQL. The non-unique
 * MessageId index lets many attachments share one message, and Type tells which kind of content
 * each row carries.
 */
using System;
using System.Data.Linq.Mapping;
using System.Security.Cryptography;
using Fendelix.Phone.Core.Helpers;
using Microsoft.Phone.Data.Linq.Mapping;

namespace Fendelix.Phone.Core.Datatypes.MessageExtensions
{
    [Table]
    [Index(Name="MessageAttachment_MessageId", Columns="MessageId", IsUnique=false)]
    public class MessageAttachment
    {
        public const int MAX_CHAR_LENGTH = 4000;
        public MessageAttachment(){}

        /// <summary>
        /// Bits combine: RequestDeliveryReceipt with RequestPush is stored as 1 | 8 = 9.
        /// </summary>
        [Flags]
        public enum Flags
        {
            None = 0,
            RequestDeliveryReceipt = 1 << 0,
            RequestReadReceipt = 1 << 1,
            RequestQos = 1 << 2,
            RequestPush = 1 << 3,
        }

        /// <summary>
        /// Members take their values from their position, so reordering them changes the meaning of
        /// numbers already stored.
        /// </summary>
        public enum MessageAttachmentType
        {
            MessageBody,
            SystemMessage,
            StatusMessage,
            GroupAdminInfo,
            IsTyping,
            ContentMessage
        }

        /// <summary>
        /// The database assigns the key on insert, and the value is copied back to the object.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true, DbType = "INT NOT NULL Identity", CanBeNull = false, AutoSync = AutoSync.OnInsert)]
        public int Id { get; set; }

        [Column]
        public MessageAttachmentType Type { get; set; }

        [Column]
        public bool IsPartOfMessageList { get; set; }

        [Column]
        public bool IsUserGenerated { get; set; }

        [Column]
        public Flags Flag { get; set; }

        [Column(DbType = "NVarChar(100)", CanBeNull = false)]
        public string MessageId { get; set; }

        [Column]
        public string Key1 { get; set; }

        [Column]
        public string Key2 { get; set; }

        [Column]
        public string Key3 { get; set; }

        [Column]
        public string Content { get; set; }

    }
}
