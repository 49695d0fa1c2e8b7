namespace GalaSoft.MvvmLight.Messaging
{
    /// <summary>
    /// This message class is used to broadcast generic notifications. It has two properties:
    /// a string and a parametrized, strong typed target.
    /// <para>It can be used to notify blind recipients that something happened in the Model.
    /// For example, when a contact is saved in the Model, a message
    /// with a "ContactSavedMessage" notification can be broadcasted
    /// in the app so that the ContactsViewModel and EditContactViewModel know that they 
    /// need to update their content.</para>
    /// <para>To simplify the recipients' code (ViewModels), it is recommanded to create one
    /// or several static string(s) containing the notifications, e.g. in a separate
    /// static class.</para>
    /// </summary>
    /// <typeparam name="TTarget">The type used for the target. If several
    /// notifications with different Target type are used, you can use object as a type.</typeparam>
    public class NotificationMessage<TTarget> : GenericMessage<TTarget>
    {
        /// <summary>
        /// Initializes a new instance of the NotificationMessage class.
        /// </summary>
        /// <param name="content">The target of the message.</param>
        /// <param name="notification">The notification to broadcast. Recommended: use an application-defined constant.</param>
        public NotificationMessage(TTarget content, string notification)
            : base(content)
        {
            // Notification is fixed at construction, since its setter is private.
            Notification = notification;
        }

        /// <summary>
        /// Initializes a new instance of the NotificationMessage class.
        /// </summary>
        /// <param name="sender">The message's sender.</param>
        /// <param name="content">The target of the message.</param>
        /// <param name="notification">The notification to broadcast. Recommended: use an application-defined constant.</param>
        public NotificationMessage(object sender, TTarget content, string notification)
            : base(sender, content)
        {
            // Same as the content-only overload, with the sender also recorded by the base class.
            Notification = notification;
        }

        /// <summary>
        /// Initializes a new instance of the NotificationMessage class.
        /// </summary>
        /// <param name="sender">The message's sender.</param>
        /// <param name="target">The message's intended target. This parameter can be used
        /// to give an indication as to whom the message was intended for. Of course
        /// this is only an indication, amd may be null.</param>
        /// <param name="content">The target of the message.</param>
        /// <param name="notification">The notification to broadcast. Recommended: use an application-defined constant.</param>
        public NotificationMessage(object sender, object target, TTarget content, string notification)
            : base(sender, target, content)
        {
            // Target is passed to the base only as a hint of the intended recipient and may be
            // null.
            Notification = notification;
        }

        /// <summary>
        /// The notification that is broadcasted.
        /// </summary>
        public string Notification
        {
            // Recipients usually compare this string against shared constants to decide whether to
            // react.
            get;
            private set;
        }
    }
}
