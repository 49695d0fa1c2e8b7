using System;

namespace GalaSoft.MvvmLight.Messaging
{
    /// <summary>
    /// A notification message carrying a parameterless callback that the
    /// recipient can execute.
    /// </summary>
    public class NotificationMessageAction : NotificationMessageWithCallback
    {
        /// <summary>
        /// Initializes a new instance of the NotificationMessageAction class.
        /// </summary>
        /// <param name="notification">The notification to broadcast.</param>
        /// <param name="callback">A callback which can be executed by the message recipient.</param>
        public NotificationMessageAction(string notification, Action callback) : 
            base(notification, callback)
        {
        }

        /// <summary>
        /// Initializes a new instance of the NotificationMessageAction class.
        /// </summary>
        /// <param name="notification">The notification to broadcast.</param>
        /// <param name="callback">A callback which can be executed by the message recipient.</param>
        /// <param name="sender">The message's sender.</param>
        public NotificationMessageAction(object sender, string notification, Action callback) :
            base(sender, notification, callback)
        {
        }

        /// <summary>
        /// Initializes a new instance of the NotificationMessageAction class.
        /// </summary>
        /// <param name="notification">The notification to broadcast.</param>
        /// <param name="callback">A callback which can be executed by the message recipient.</param>
        /// <param name="sender">The message's sender.</param>
        /// <param name="target">The message's intended target. This parameter can be used 
        /// to give an indication as to whom the message was intended for.</param>
        public NotificationMessageAction(object sender, object target, string notification, Action callback) :
            base(sender, target, notification, callback)
        {
        }

        /// <summary>
        /// Executes the action contained in this message.
        /// </summary>
        public void Execute()
        {
            // A parameterless callback is run by passing an empty argument array to the base
            // Execute.
            Execute(new object[] {});
        }
    }
}
