using GalaSoft.MvvmLight.Messaging;

namespace GalaSoft.MvvmLight.Messaging
{
    /// <summary>
    /// Represents a message that has a notification. The Notification property
    /// is simply a descriptive string. This type of message is useful when you simply
    /// need to send a message but don't need to communicate any content in it. You
    /// can just send the notification ("control activated" for example).
    /// </summary>
    public class NotificationMessage : MessageBase
    {
        /// <summary>
        /// Initializes a new instance of the NotificationMessage class. This message
        /// doesn't broadcast a Sender or Target.
        /// </summary>
        /// <param name="notification">The notification that's encapsulated in this
        /// message.</param>
        public NotificationMessage(string notification)
        {
            // This overload leaves Sender and Target unset.
            this.Notification = notification;
        }

        /// <summary>
        /// Initializes a new instance of the NotificationMessage class.
        /// </summary>
        /// <param name="sender">The message's intended sender.</param>
        /// <param name="notification">The notification that's encapsulated in this
        /// message.</param>
        public NotificationMessage(object sender, string notification)
            : base(sender)
        {
            // Sender is passed to MessageBase; Target stays unset.
            this.Notification = notification;
        }

        /// <summary>
        /// Initializes a new instance of the NotificationMessage class.
        /// </summary>
        /// <param name="sender">The message's intended sender.</param>
        /// <param name="target">The message's intended target. This parameter can be used
        /// to give an indication as to whom the message was intended for.</param>
        /// <param name="notification">The notification that's encapsulated in this
        /// message.</param>
        public NotificationMessage(object sender, object target, string notification)
            : base(sender, target)
        {
            // Target only says whom the message was meant for. Notification is still the only
            // payload.
            this.Notification = notification;
        }

        /// <summary>
        /// Gets the notification that is encapsulated in this message.
        /// </summary>
        public string Notification
        {
            // The setter is private, so the notification is fixed once the message is built.
            get;
            private set;
        }
    }
}
