using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Linq.Mapping;
using System.Threading;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;

namespace Fendelix.Phone.Core.Datatypes
{
    /// <summary>
    /// The summary of one conversation (bin): when it was made, its last message, whether it is
    /// unread and whether it is shown in the list. The messages themselves are kept by the
    /// conversation storage. All times are FILETIME values (DateTime.ToFileTime).
    /// </summary>
    [Table]
    public class Conversation : INotifyPropertyChanged
    {
        /// <summary>
        /// The only names PropertyChanged raises; the app parses them back into this enum.
        /// ConvoContent covers the last message, LastReadState its state and the unread flag.
        /// </summary>
        public enum PropertyNames
        {
            ConvoContent,
            LastReadState,
            IsTyping
        }

        /// <summary>
        /// A typing notice counts for this long unless the typer sends another one. The typer's
        /// app repeats it about every 6 seconds while keys are pressed.
        /// </summary>
        private static readonly TimeSpan TYPING_TIMEOUT = TimeSpan.FromSeconds(10);

        private string m_IsTypingTyper = string.Empty;
        private DateTime m_IsTypingTime = DateTime.MinValue;
        private Timer m_IsTypingTimer;
        private readonly object m_IsTypingLock = new object();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// For listeners that keep data per message, such as the app's picture cache: raised with
        /// messages that have left this conversation.
        /// </summary>
        public event Action<List<Message>> OnMessagesRemoved;

        /// <summary>
        /// Used by storage, which sets every stored property.
        /// </summary>
        public Conversation()
        {
        }

        /// <summary>
        /// A new conversation without messages. A hidden one (showConversation false) appears in
        /// the list once a message is added to it.
        /// </summary>
        public Conversation(string identifier, bool showConversation)
        {
            Identifier = identifier;
            ShowConversation = showConversation;
            CreationTimestamp = DateTime.Now.ToFileTime();
            LastUpdated = CreationTimestamp;
            // Without user messages a conversation sorts by its creation time.
            SortingTimestamp = CreationTimestamp;
        }

        #region Stored properties

        [Column(IsPrimaryKey = true, DbType = "NVarChar(100) NOT NULL", CanBeNull = false)]
        public string Identifier { get; set; }

        /// <summary>
        /// Local time of the last change by AddMessage.
        /// </summary>
        [Column]
        public long LastUpdated { get; set; }

        [Column]
        public long CreationTimestamp { get; set; }

        /// <summary>
        /// The time of the last user-generated message, or the creation time before there is one.
        /// </summary>
        [Column]
        public long SortingTimestamp { get; set; }

        /// <summary>
        /// False until a message is added; the LastMessage* properties are meaningful only when it
        /// is true.
        /// </summary>
        [Column]
        public bool HasLastMessage { get; set; }

        /// <summary>
        /// The Uid of the last message.
        /// </summary>
        [Column]
        public string LastMessageId { get; set; }

        [Column]
        public string LastMessageCorrespondent { get; set; }

        /// <summary>
        /// The text to show for the last message.
        /// </summary>
        [Column]
        public string LastMessageString { get; set; }

        /// <summary>
        /// True when the last message is content, such as a picture.
        /// </summary>
        [Column]
        public bool LastMessagePicture { get; set; }

        /// <summary>
        /// The base64 icon of the last content message, or null.
        /// </summary>
        [Column]
        public string Picture { get; set; }

        [Column]
        public Message.MessageState LastMessageReadState { get; set; }

        [Column]
        public bool LastMessageOutgoing { get; set; }

        [Column]
        public long LastMessageTimestamp { get; set; }

        [Column]
        public bool IsUnread { get; set; }

        /// <summary>
        /// Whether the conversation is listed. Change it through SetShowConversation.
        /// </summary>
        [Column]
        public bool ShowConversation { get; set; }

        #endregion

        #region Typing

        /// <summary>
        /// Whether this user has told the other side that they are typing.
        /// </summary>
        public bool AmTyping { get; set; }

        /// <summary>
        /// True while a typing notice from the other side is less than TYPING_TIMEOUT old.
        /// </summary>
        public bool IsTyping
        {
            get
            {
                return m_IsTypingTime != DateTime.MinValue && DateTime.Now - m_IsTypingTime < TYPING_TIMEOUT;
            }
        }

        /// <summary>
        /// The first name of whoever is typing.
        /// </summary>
        public string IsTypingTyper
        {
            get { return m_IsTypingTyper; }
        }

        /// <summary>
        /// An empty typer and DateTime.MinValue mean nobody is typing. IsTyping is raised now and
        /// again when the notice runs out, so views drop the indicator without a new notice.
        /// </summary>
        public void SetIsTyping(string typer, DateTime time)
        {
            lock (m_IsTypingLock)
            {
                m_IsTypingTyper = typer;
                m_IsTypingTime = time;

                if (m_IsTypingTimer != null)
                {
                    m_IsTypingTimer.Dispose();
                    m_IsTypingTimer = null;
                }
                if (IsTyping)
                {
                    TimeSpan remaining = m_IsTypingTime + TYPING_TIMEOUT - DateTime.Now;
                    m_IsTypingTimer = new Timer(state => NotifyPropertyChanged(PropertyNames.IsTyping), null, remaining, TimeSpan.FromMilliseconds(-1));
                }
            }
            NotifyPropertyChanged(PropertyNames.IsTyping);
        }

        #endregion

        #region Changes

        /// <summary>
        /// Makes m the last message if it belongs in the message list. An incoming user message
        /// that has not been read marks the conversation unread. With notify set, the change is
        /// raised at once; callers adding a batch pass false and call NotifyAllPropertiesChanged at
        /// the end.
        /// </summary>
        public void AddMessage(Message m, bool notify)
        {
            if (!m.AddToMessageList)
            {
                return;
            }

            HasLastMessage = true;
            LastMessageId = m.Uid;
            LastMessageCorrespondent = m.CorrespondentId;
            LastMessageOutgoing = m.Outgoing;
            LastMessageReadState = m.ReadState;
            LastMessageTimestamp = m.Timestamp.ToFileTime();
            LastUpdated = DateTime.Now.ToFileTime();

            ContentMessage content = ContentMessage.Extract(m);
            LastMessagePicture = (content != null);
            Picture = (content != null && content.Images.ContainsKey("icon")) ? content.Images["icon"] : null;
            LastMessageString = GetMessageString(m, content);

            if (m.IsUserGenerated)
            {
                SortingTimestamp = LastMessageTimestamp;
                if (!m.Outgoing && m.ReadState != Message.MessageState.Received)
                {
                    IsUnread = true;
                }
            }

            if (notify)
            {
                NotifyPropertyChanged(PropertyNames.ConvoContent);
                NotifyPropertyChanged(PropertyNames.LastReadState);
            }
        }

        /// <summary>
        /// The text of a body, system or status message; for content, its "text" string or else
        /// its "app-name" string.
        /// </summary>
        private static string GetMessageString(Message m, ContentMessage content)
        {
            MessageBody body = MessageBody.Extract(m);
            if (body != null)
            {
                return body.Body;
            }
            SystemMessage system = SystemMessage.Extract(m);
            if (system != null)
            {
                return system.Body;
            }
            StatusMessage status = StatusMessage.Extract(m);
            if (status != null)
            {
                return status.Body;
            }
            if (content != null)
            {
                if (content.Strings.ContainsKey("text"))
                {
                    return content.Strings["text"];
                }
                if (content.Strings.ContainsKey("app-name"))
                {
                    return content.Strings["app-name"];
                }
            }
            return string.Empty;
        }

        public void SetShowConversation(bool show)
        {
            ShowConversation = show;
        }

        /// <summary>
        /// Follows the last message's own state, which only moves forward (see
        /// Message.ReadState), so a late lower receipt leaves it unchanged.
        /// </summary>
        public void SetLastMessageReadState(Message.MessageState state)
        {
            if (LastMessageReadState < state)
            {
                LastMessageReadState = state;
                NotifyPropertyChanged(PropertyNames.LastReadState);
            }
        }

        public void MarkAsRead()
        {
            IsUnread = false;
            NotifyPropertyChanged(PropertyNames.LastReadState);
        }

        public void NotifyAllPropertiesChanged()
        {
            NotifyPropertyChanged(PropertyNames.ConvoContent);
            NotifyPropertyChanged(PropertyNames.LastReadState);
            NotifyPropertyChanged(PropertyNames.IsTyping);
        }

        private void NotifyPropertyChanged(PropertyNames property)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(property.ToString()));
            }
        }

        #endregion
    }
}
