using System;

namespace GalaSoft.MvvmLight.Messaging
{
    /// <summary>
    /// Passed as a parameter to the Send method of a Messenger. Allows the caller
    /// object to specify a callback Action or Func.
    /// See also <see cref="NotificationMessageAction{TCallbackParameter}"/>.
    /// </summary>
    public class NotificationMessageWithCallback : NotificationMessage
    {
        /// <summary>
        /// Stored as a plain Delegate so any Action or Func signature fits. Arguments are only
        /// checked when Execute runs, through DynamicInvoke.
        /// </summary>
        private readonly Delegate _callback;

        /// <summary>
        /// Initializes a new instance of the NotificationMessageWithCallback class.
        /// </summary>
        /// <param name="notification">A notification to display to the subscribers.</param>
        /// <param name="callback">The callback Action or Func. The callback
        /// can have any number of parameters.</param>
        /// <exception cref="ArgumentNullException">If either the notification or
        /// the callback parameter are null.</exception>
        public NotificationMessageWithCallback(
            string notification,
            Delegate callback)
            : base(notification)
        {
            // The null check runs before the field is set, so _callback is never null once an
            // instance exists.
            CheckCallback(callback);
            _callback = callback;
        }

        /// <summary>
        /// Initializes a new instance of the NotificationMessageWithCallback class.
        /// </summary>
        /// <param name="sender">The message's original sender.</param>
        /// <param name="notification">A notification to display to the subscribers.</param>
        /// <param name="callback">The callback Action or Func. The callback
        /// can have any number of parameters.</param>
        /// <exception cref="ArgumentNullException">If either the notification or
        /// the callback parameter are null.</exception>
        public NotificationMessageWithCallback(
            object sender,
            string notification,
            Delegate callback)
            : base(sender, notification)
        {
            CheckCallback(callback);
            _callback = callback;
        }

        /// <summary>
        /// Initializes a new instance of the NotificationMessageWithCallback class.
        /// </summary>
        /// <param name="sender">The message's original sender.</param>
        /// <param name="target">The message's intented target. This parameter can be used
        /// to give an indication as to whom the message was intented for. Of course
        /// this is only an indication, amd may be null.</param>
        /// <param name="notification">A notification to display to the subscribers.</param>
        /// <param name="callback">The callback Action or Func. The callback
        /// can have any number of parameters.</param>
        /// <exception cref="ArgumentNullException">If either the notification or
        /// the callback parameter are null.</exception>
        public NotificationMessageWithCallback(
            object sender,
            object target,
            string notification,
            Delegate callback)
            : base(sender, target, notification)
        {
            CheckCallback(callback);
            _callback = callback;
        }

        /// <summary>
        /// Executes the callback. The receiver (the Action or Func) has to execute
        /// this method.
        /// </summary>
        /// <param name="arguments">Optional parameters to pass to the callback's
        /// DynamicInvoke method.</param>
        /// <returns>The object returned by the callback's DynamicInvoke method.</returns>
        public virtual object Execute(params object[] arguments)
        {
            // If the arguments don't match the delegate's parameters, DynamicInvoke throws at run
            // time. Any exception the callback throws comes back wrapped in a
            // TargetInvocationException.
            return _callback.DynamicInvoke(arguments);
        }

        /// <summary>
        /// Shared by all three constructors so each one rejects a null callback in the same way.
        /// </summary>
        private static void CheckCallback(Delegate callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException("callback", "Callback may not be null");
            }
        }
    }
}
