/*
 * Defines a LINQ to SQL message row that holds routing identifiers, a delivery state that only
 * moves forward, and a set of attachments joined on its Uid. Static factories build outgoing
 * messages with a fresh GUID Uid in the Connecting state, or incoming ones in the Delivered state.
 * The specific outgoing factories then fill the attachment set through each attachment type's
 * Create method, keyed by that Uid. Only ReadState raises change notifications, so the data
 * context learns of state changes through those events. Read-only properties derive a one-letter
 * receipt from the state and scan the attachments for per-attachment flags.
 */
using System;
using Microsoft.Phone.Data.Linq.Mapping;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.ComponentModel;
using System.Linq;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;

namespace Fendelix.Phone.Core.Datatypes
{
    /// <summary>
    /// Adds non-unique local database indexes on BinId and on Uid, so neither column rejects
    /// repeated values.
    /// </summary>
    [Table]
    [Index(Columns = "BinId", IsUnique = false, Name = "Message_BinId")]
    [Index(Columns = "Uid", IsUnique = false, Name = "Message_Uid")]
    public class Message : INotifyPropertyChanging, INotifyPropertyChanged
    {
        // Most of the logic in this position is related to database management and entity synchronization
        #region Database Stuff

        [Column(IsPrimaryKey = true, IsDbGenerated = true, DbType = "INT NOT NULL Identity", CanBeNull = false, AutoSync = AutoSync.OnInsert)]
        public int StorageId { get; set; }

        /// <summary>
        /// The bin the message is stored under; the outgoing factories also copy this value into
        /// CorrespondentId.
        /// </summary>
        [Column(DbType = "NVarChar(100)")]
        public string BinId { get; set; }

        /// <summary>
        /// For incoming messages this is the correspondent identifier passed to IncomingMessage;
        /// for outgoing ones it equals BinId.
        /// </summary>
        [Column(DbType = "NVarChar(100)")]
        public string CorrespondentId { get; set; }

        [Column()]
        public bool Outgoing { get; set; }

        /// <summary>
        /// Declaration order is the progression order: the ReadState setter compares the numeric
        /// values (Connecting 0 up to Failed 6) and keeps only increases, so reordering members
        /// changes which transitions are accepted.
        /// </summary>
        public enum MessageState
        {
            Connecting = 0,
            HitServer,
            Sent,
            Pushed,
            Delivered,
            Received,
            Failed
        }

        /// <summary>
        /// The change events are raised with ToString of these members, so each member must match
        /// its property's name exactly.
        /// </summary>
        public enum PropertyNames
        {
            ReadState
        }
        /// <summary>
        /// Stored through m_ReadState, and the setter ignores any value not greater than the
        /// current one. Example: from Sent (2), Delivered (4) is taken and raises both events,
        /// while a later HitServer (1) is dropped silently; once Failed (6) is set, no value can
        /// replace it.
        /// </summary>
        [Column()]
        public MessageState ReadState
        {
            get
            {
                return m_ReadState;
            }
            set
            {
                if (m_ReadState < value)
                {
                    // Changing is raised before the store and Changed after it, so a
                    // PropertyChanging listener still sees the old value.
                    NotifyPropertyChanging(PropertyNames.ReadState);
                    m_ReadState = value;
                    NotifyPropertyChanged(PropertyNames.ReadState);
                }
            }
        }

        /// <summary>
        /// Required, and the key the Attachments association matches against each attachment's
        /// MessageId, so it must be set before attachments are created for the message.
        /// </summary>
        [Column(DbType = "NVarChar(100)", CanBeNull = false)]
        public string Uid { get; set; }

        [Column()]
        public bool RequestReadReceipt { get; set; }

        /// <summary>
        /// The message time supplied by the caller of the factories or constructor.
        /// </summary>
        [Column()]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Set to local DateTime.Now when the full constructor runs, independent of Timestamp.
        /// </summary>
        [Column()]
        public DateTime AddedTimestamp { get; set; }

        /// <summary>
        /// Joins attachments whose MessageId equals this message's Uid.
        /// </summary>
        [Association(Storage = "Attachments", ThisKey = "Uid", OtherKey = "MessageId")]
        public EntitySet<MessageAttachment> Attachments { get; set; }


        /// <summary>
        /// Copies the routing fields, state and timestamps into a Message built with the
        /// parameterless constructor. The copy's ReadState starts at Connecting, so the
        /// forward-only setter always ends up holding the source's state. StorageId is not copied,
        /// so the clone keeps the default 0.
        /// </summary>
        public Message Clone()
        {
            Message newMessage = new Message();

            newMessage.BinId = BinId;
            newMessage.Uid = Uid;
            newMessage.Timestamp = Timestamp;
            newMessage.Outgoing = Outgoing;
            newMessage.ReadState = ReadState;
            newMessage.CorrespondentId = CorrespondentId;
            newMessage.RequestReadReceipt = RequestReadReceipt;
            // The clone gets its own EntitySet, filled with the same attachment object references
            // rather than new attachment objects.
            newMessage.Attachments = new EntitySet<MessageAttachment>();
            newMessage.AddedTimestamp = AddedTimestamp;

            foreach (MessageAttachment attachment in Attachments) {
                newMessage.Attachments.Add(attachment);
            }

            return newMessage;
        }

        /// <summary>
        /// Raised only by the ReadState setter; the auto-properties change without notification.
        /// </summary>
        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanging(PropertyNames property)
        {
            if (PropertyChanging != null)
            {
                PropertyChanging(this, new PropertyChangingEventArgs(property.ToString()));
            }
        }

        private void NotifyPropertyChanged(PropertyNames property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property.ToString()));
            }
        }
        #endregion
        #region Emoticons

        // These are images sent by default for certain properties in an extension message
        public const string CAMERA_ICON_BASE64 = "iVBORw0KGgoAAAANSUhEUgAAAB8AAAAfCAIAAACQzIFuAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAAAcNJREFUeNrsVU3LAVEYRSZZ2kiSjTRNzVI2kmzkD0jvwtJKmqbU1DSFUhZYKAt/Qaxl4WMpG1lMpAklycIfUJKTKa96zStzycZZ3G7P0z33+TjPvcZIJGJ4G0yGd+LL/hl284PLTSaO46LR6F9Xp9OpVqun00l/7OFw+C41ADu8/x833uqdYZhMJuNyufTVYbvdIpvJZHI/dhJqwOl08jyvWRkSahUOh+NBV2ezWaPRiMfjKJRqORwOrVZrNBopiuLxePx+fywWs1qtejTTbreHwyGiUNn3+70gCJvNRvUqF/R6vWKxiFI8zZ5IJFCia7crlQqofT5fKpUC3W63q9fruL5QKNRqNUj2OUXa7XaUxWazYS/L8ng8xmX5fF6NFDlJkuR2uxeLxXQ6JZrV5XKJNRQKmc2/WWIfDAaxmc/nROxaiVMU9YJ3xuv1Yh0MBpDN1Xg8HrvdLjY0TROx43wgEMAQ5nK59XoNC9ZsNos+w8WyLNErBqTTabCjt8lk8nbuRFEkfSMBiAfKazab/X4fgUMtaClEZbFYXsCuiuTnAqLf4zqQuoFZ02Qvl8ur1Uo3Nc6WSiXN9/37a3/ZP85+FmAAj4+r1D/rLv4AAAAASUVORK5CYII=";
        /// <summary>
        /// Like the camera icon, a base64 image string; OutgoingGalleryPictureMessage places it
        /// under the "icon" key.
        /// </summary>
        public const string GALLERY_ICON_BASE64 = "iVBORw0KGgoAAAANSUhEUgAAAB8AAAAfCAIAAACQzIFuAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAAAaJJREFUeNpidHNzY6AZYGKgJRg1fWBMZ0HmREZGxsXFMTGRbOWfP3+WLFmyfPlyfG4PDw8nw2iQG1lYgC4j4HZOTk4gGRsb++rVK+KNlpKSmj9/Pjs7u6Wl5bt3727evIkv3PEbLSIiIicnhyzy7NkzCOPz589GRkbkx6qqqurSpUtnz57t7OyMKfv06VNgEJFvupiYGIQhJCREcpohCI4ePTpjxgxeXt5NmzZRx3RgKgKmh927d0PiY/369dTMTTExMcBMUFNTQ0ZiJaDBzMwsOjoayFBXVwfaAREEppni4mJI8iXfdGBCrqioQM5renp6QEPr6+uBtUJubi754Q7MHXV1ddzc3MgRAAwfYOjLyMgAucBEefr06f3795Pj9sLCQkVFRTRBfn5+YJKHc4HOl5CQINl0e3t7R0dHgh4H+iwjI4O0kAEG90EwIL6cIcp0YEEKzMrAIomMYhKol0DIAMvof//+kWH0169fV69eTcDty8EAmMaBpR1JhTAEyMvLozkOS7j/+PHDxMSEvMC5fv06AdMvgcFoi2PUdBwAIMAAcQuMnmp+clYAAAAASUVORK5CYII=";
        public const string DEFAULT_ICON_BASE64 = "iVBORw0KGgoAAAANSUhEUgAAAB8AAAAfCAIAAACQzIFuAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAAAQ9JREFUeNpidHNzY6AZYGKgJRg1fWBMZ8EUam1tNTExIdWgM2fOVFdXE3Y7GUbj0sWCS7W7uzvxRu/cuXNwhDtWEBkZaWlpqa6u/vHjx5MnT86ZMwfIoFqaAZr+8OFDoKGPHz8GFh51dXXUdHtWVtaTJ0+AjLVr165YsUJDQ4Oa6R1iNBBISEhwcHBcuHCB+rkJaHR7ezswxCdOnEhl0/n5+Xt7e79//56Xl/fq1Ssqmw6MTBEREaAF79+/p345A3Tv7du3//37R/30DgQHwYBWZaS1tfXSpUvDw8NpYvrPnz9ZWVmZmJhoEjLAMjYsLGxw1x74C1VK3Q4MATIMOnXqFKYg42hradR0EgFAgAEAuTpi6EqxvVoAAAAASUVORK5CYII=";


        #endregion
        #region Core Message Actions

        // These are the core functions that deal with creating the base level attachment

        /// <summary>
        /// Creates an outgoing message object with a new unique identifier
        /// </summary>
        /// <param name="binIdentifier">The binid of the bin to create the message in</param>
        /// <param name="time">The timestamp of the message</param>
        /// <returns>An outgoing Message in the Connecting state</returns>
        public static Message OutgoingMessage(string binIdentifier, DateTime time)
        {
            // The bin identifier doubles as the correspondent, and a new GUID string becomes the
            // Uid that attachments will key on.
            return new Message(binIdentifier , binIdentifier, true, Guid.NewGuid().ToString(), time, MessageState.Connecting);
        }

        /// <summary>
        /// This is the function called to allow for the creation of any API level incoming message object
        /// </summary>
        /// <returns>A Message with all the required components filled</returns>
        public static Message IncomingMessage(string binIdentifier, string correspondentIdentifier, string uid, DateTime timestamp)
        {
            // Incoming messages start at Delivered (4), so only Received (5) or Failed (6) can
            // still move them forward.
            return new Message(binIdentifier, correspondentIdentifier, false, uid, timestamp, MessageState.Delivered);
        }

        /// <summary>
        /// Sets nothing, so Attachments, AddedTimestamp and every other field keep their defaults
        /// until assigned.
        /// </summary>
        public Message()
        {
        }

        // Overloaded constructor, allowing for easy and clean creation of standard message objects
        public Message(string binId, string corId, bool isoutgoing, string uid, DateTime timestamp, MessageState readstate)
        {
            this.BinId = binId;
            this.CorrespondentId = corId;
            this.Outgoing = isoutgoing;
            this.Uid = uid;
            this.Timestamp = timestamp;
            // Goes through the forward-only setter, starting from the default Connecting, so
            // whatever readstate is passed ends up stored.
            this.ReadState = readstate;
            // A fresh set, so the factories can call Assign on it straight after construction.
            this.Attachments = new EntitySet<MessageAttachment>();
            // Local wall-clock time of construction, unrelated to the timestamp argument.
            this.AddedTimestamp = DateTime.Now;
        }

        #endregion
        #region Creating Specific Messages

        /// <summary>
        /// Creates an outgoing text message
        /// </summary>
        /// <param name="body">Message body</param>
        /// <param name="binIdentifier">The binid of the bin to create the message in</param>
        /// <returns></returns>
        public static Message OutgoingTextMessage(string body, string binIdentifier, DateTime time)
        {
            Message ret = Message.OutgoingMessage(binIdentifier, time);
            // Assign replaces the set's contents with what MessageBody.Create builds for this Uid,
            // tying the body to the message through the association key.
            ret.Attachments.Assign(MessageBody.Create(ret.Uid, new MessageBody() { Body = body }));
            return ret;
        }

        /// <summary>
        /// Creates an outgoing message containing a camera picture
        /// </summary>
        /// <param name="identifier">The binid of the bin to create the message in</param>
        /// <param name="img">The image being sent</param>
        /// <param name="imageSize">The size of the image being sent</param>
        /// <param name="contentid">The unique content data id for the given image</param>
        /// <returns></returns>
        public static Message OutgoingCameraPictureMessage(string identifier, string img, long imageSize, string contentid, DateTime time)
        {
            Message ret = Message.OutgoingMessage(identifier, time);
            // The content attachment carries string fields for display name, forward permission,
            // package, file name (the content id) and size as decimal text; for example, an
            // imageSize of 20480 is stored as "20480".
            ContentMessage content = new ContentMessage()
            {
                Uid = contentid,
                AppId = "com.fendelix.ext.camera",
            };
            content.Strings.Add("app-name", "Camera");
            content.Strings.Add("allow-forward", "true");
            content.Strings.Add("app-pkg", "fendelix.wp7");
            content.Strings.Add("file-name", contentid);
            content.Strings.Add("file-size", imageSize.ToString());
            // Both images are base64 strings: the fixed camera icon and the caller's preview.
            content.Images.Add("icon", CAMERA_ICON_BASE64);
            content.Images.Add("preview", img);
            // Version is fixed to "2" in both picture factories.
            content.Version = "2";
            ret.Attachments.Assign(ContentMessage.Create(ret.Uid, content));
            return ret;
        }

        /// <summary>
        /// Creates an outgoing message containing a gallery picture
        /// </summary>
        /// <param name="identifier">The binid of the bin to create the message in</param>
        /// <param name="img">The image being sent</param>
        /// <param name="imageSize">The size of the image being sent</param>
        /// <param name="contentid">The unique content data id for the given image</param>
        /// <returns></returns>
        public static Message OutgoingGalleryPictureMessage(string identifier, string img, long imageSize, string contentid, DateTime time)
        {
            // Same layout as the camera factory; only the app id, the "app-name" value and the
            // icon differ.
            Message ret = Message.OutgoingMessage(identifier, time);
            ContentMessage content = new ContentMessage()
            {
                Uid = contentid,
                AppId = "com.fendelix.ext.gallery",
            };
            content.Strings.Add("app-name", "Gallery");
            content.Strings.Add("allow-forward", "true");
            content.Strings.Add("app-pkg", "fendelix.wp7");
            content.Strings.Add("file-name", contentid);
            content.Strings.Add("file-size", imageSize.ToString());
            content.Images.Add("icon", GALLERY_ICON_BASE64);
            content.Images.Add("preview", img);
            content.Version = "2";
            ret.Attachments.Assign(ContentMessage.Create(ret.Uid, content));
            return ret;
        }

        /// <summary>
        /// Creates an outgoing isTyping message
        /// </summary>
        /// <param name="typing">Whether the user is typing in this bin or not</param>
        /// <param name="binIdentifier">The binid of the bin to create the message in</param>
        /// <returns></returns>
        public static Message OutgoingIsTypingMessage(bool typing, string binIdentifier, DateTime time)
        {
            Message ret = Message.OutgoingMessage(binIdentifier, time);
            // The typing state goes into an IsTyping attachment keyed by the new Uid, the same way
            // the text body is attached.
            ret.Attachments.Assign(IsTyping.Create(ret.Uid, new IsTyping() { Typing = typing }));
            return ret;
        }

        #endregion
        #region Utility Functions

        /// <summary>
        /// Turns a message state enum value into a more human readable string
        /// </summary>
        /// <param name="state">The state of the message</param>
        /// <returns>A human readable string generated from the state enum.</returns>
        public static string StateToReceipt(MessageState state)
        {
            // A cast value outside the enum matches no case and yields the empty string.
            string receipt = "";
            switch (state)
            {
                case MessageState.Connecting:
                    receipt = "...";
                    break;
                case MessageState.Delivered:
                    receipt = "D";
                    break;
                case MessageState.Pushed:
                    receipt = "P";
                    break;
                case MessageState.Failed:
                    receipt = "X";
                    break;
                // HitServer and Sent both map to "S", so the receipt does not distinguish them.
                case MessageState.HitServer:
                    receipt = "S";
                    break;
                case MessageState.Received:
                    receipt = "R";
                    break;
                case MessageState.Sent:
                    receipt = "S";
                    break;
            }
            return receipt;
        }
        #endregion
        #region Properities

        /// <summary>
        /// Derived from ReadState on each read and has no column of its own.
        /// </summary>
        public string Receipt
        {
            get
            {
                return StateToReceipt(ReadState);
            }
        }

        /// <summary>
        /// Two messages are equal when direction, bin, correspondent and Uid all match. StorageId,
        /// state, timestamps and attachments are ignored, so a clone equals its source.
        /// </summary>
        public override bool Equals(object obj)
        {
            Message msg = obj as Message;

            if(msg == null) {
                return false;
            }

            return ((msg.Outgoing == this.Outgoing) && (msg.BinId.Equals(this.BinId)) && (msg.CorrespondentId.Equals(this.CorrespondentId) && (msg.Uid.Equals(Uid))));
        }

        /// <summary>
        /// Uses only Uid, which stays consistent with Equals because equal messages must share a
        /// Uid.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Uid.GetHashCode();
        }

        /// <summary>
        /// True when at least one attachment reports IsPartOfMessageList; a message with no
        /// attachments yields false.
        /// </summary>
        public bool AddToMessageList
        {
            get
            {
                foreach (MessageAttachment attachment in this.Attachments)
                {
                    if (attachment.IsPartOfMessageList)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// True as soon as any attachment reports IsUserGenerated, and false for an empty set.
        /// </summary>
        public bool IsUserGenerated
        {
            get
            {
                foreach (MessageAttachment attachment in this.Attachments)
                {
                    if (attachment.IsUserGenerated)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Each Write property below returns true as soon as any attachment has its bit set in
        /// Flag. For example, a single attachment with RequestPush set is enough for
        /// WriteRequestPush, whatever the others hold.
        /// </summary>
        public bool WriteRequestDeliveryReceipt
        {
            get
            {
                foreach (MessageAttachment attachment in this.Attachments)
                {
                    if ((attachment.Flag & MessageAttachment.Flags.RequestDeliveryReceipt) != 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool WriteRequestReadReceipt
        {
            get
            {
                foreach (MessageAttachment attachment in this.Attachments)
                {
                    if ((attachment.Flag & MessageAttachment.Flags.RequestReadReceipt) != 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool WriteRequestQos
        {
            get
            {
                foreach (MessageAttachment attachment in this.Attachments)
                {
                    if ((attachment.Flag & MessageAttachment.Flags.RequestQos) != 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool WriteRequestPush
        {
            get
            {
                foreach (MessageAttachment attachment in this.Attachments)
                {
                    if ((attachment.Flag & MessageAttachment.Flags.RequestPush) != 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        #endregion
        /// <summary>
        /// Backing store for ReadState; it starts at Connecting (0), the lowest state.
        /// </summary>
        MessageState m_ReadState;
    }
}
