using System;

namespace GalaSoft.MvvmLight.Messaging
{
    /// <summary>
    /// Passed as a parameter to the Send method of a Messenger. Allows the caller
    /// object to specify a callback Action.
    /// See also <see cref="NotificationMessageWithCallback"/>.
    /// </summary>
    /// <typeparam name="TCallbackParameter">The type of the callback's parameter</typeparam>
    public class NotificationMessageAction<TCallbackParameter> : NotificationMessageWithCallback
    {
        /// <summary>
        /// Initializes a new instance of the NotificationMessageAction class.
        /// </summary>
        /// <param name="notification">A notification to display to the subscribers.</param>
        /// <param name="callback">The callback Action. The callback can have one parameter.</param>
        /// <exception cref="ArgumentNullException">If either the notification or
        /// the callback parameter are null.</exception>
        public NotificationMessageAction(string notification, Action<TCallbackParameter> callback)
            : base(notification, callback)
        {
        }

        /// <summary>
        /// Initializes a new instance of the NotificationMessageAction class.
        /// </summary>
        /// <param name="sender">The message's original sender.</param>
        /// <param name="notification">A notification to display to the subscribers.</param>
        /// <param name="callback">The callback Action. The callback can have one parameter.</param>
        /// <exception cref="ArgumentNullException">If either the notification or
        /// the callback parameter are null.</exception>
        public NotificationMessageAction(object sender, string notification, Action<TCallbackParameter> callback)
            : base(sender, notification, callback)
        {
        }

        /// <summary>
        /// Initializes a new instance of the NotificationMessageAction class.
        /// </summary>
        /// <param name="sender">The message's original sender.</param>
        /// <param name="target">The message's intented target. This parameter can be used
        /// to give an indication as to whom the message was intented for. Of course
        /// this is only an indication, amd may be null.</param>
        /// <param name="notification">A notification to display to the subscribers.</param>
        /// <param name="callback">The callback Action. The callback can have one parameter.</param>
        /// <exception cref="ArgumentNullException">If either the notification or
        /// the callback parameter are null.</exception>
        public NotificationMessageAction(object sender, object target, string notification,
                                         Action<TCallbackParameter> callback)
            : base(sender, target, notification, callback)
        {
        }

        /// <summary>
        /// Executes the callback. The receiver (the Action) has to execute
        /// this method.
        /// </summary>
        /// <param name="parameter">Optional parameters to pass to the callback's
        /// DynamicInvoke method.</param>
        public void Execute(TCallbackParameter parameter)
        {
            // The parameter is wrapped in a one-element array so a null parameter still reaches
            // the Action as one null argument rather than as an empty params array.
            base.Execute(new object[] { parameter });
        }
    }
}
