using System;
using System.Windows;

namespace GalaSoft.MvvmLight.Messaging
{
    /// <summary>
    /// A message that can be used to ask a message box to the user.
    /// </summary>
    /// <example>
    /// To show a simple MessageBox :
    /// <code>
    /// Messenger.Default.Send&lt;DialogMessage&gt;(
    ///  new DialogMessage(
    /// "Do you want to reset your settings ?",
    /// result =>
    /// {
    ///     if (result == MessageBoxResult.OK)
    ///     {
    ///         _dataService.ResetSettings();
    ///     }
    /// }));
    /// </code>
    /// </example>
    public class DialogMessage : GenericMessage<string>
    {
        /// <summary>
        /// Initializes a new instance of the DialogMessage class.
        /// </summary>
        /// <param name="content">The target of the message.</param>
        /// <param name="callback">The action that will be executed after the 
        /// user dismisses the MessageBox. Can be null.</param>
        public DialogMessage(string content, Action<MessageBoxResult> callback)
            : base(content)
        {
            // A null callback is allowed; ProcessCallback then does nothing.
            Callback = callback;
        }

        /// <summary>
        /// Initializes a new instance of the DialogMessage class.
        /// </summary>
        /// <param name="sender">The message's sender.</param>
        /// <param name="content">The target of the message.</param>
        /// <param name="callback">The action that will be executed after the 
        /// user dismisses the MessageBox. Can be null.</param>
        public DialogMessage(object sender, string content, Action<MessageBoxResult> callback)
            : base(sender, content)
        {
            Callback = callback;
        }

        /// <summary>
        /// Initializes a new instance of the DialogMessage class.
        /// </summary>
        /// <param name="sender">The message's sender.</param>
        /// <param name="target">The message's intended target. This parameter can be used
        /// to give an indication as to whom the message was intended for. Of course
        /// this is only an indication, amd may be null.</param>
        /// <param name="content">The target of the message.</param>
        /// <param name="callback">The action that will be executed after the 
        /// user dismisses the MessageBox. Can be null.</param>
        public DialogMessage(object sender, object target, string content, Action<MessageBoxResult> callback)
            : base(sender, target, content)
        {
            // All three overloads differ only in what they forward to the base; the callback is
            // stored the same way.
            Callback = callback;
        }

        /// <summary>
        /// Gets or sets the buttons on the MessageBox.
        /// </summary>
        /// <value>A <see cref="System.Windows.MessageBoxButton" /> value that indicates
        /// the action buttons on the MessageBox.</value>
        public MessageBoxButton Button
        {
            // Not set by any constructor, so it keeps the enum default unless the sender assigns
            // it.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the action that will be executed after the 
        /// user dismisses the MessageBox.
        /// </summary>
        public Action<MessageBoxResult> Callback
        {
            // Private setter keeps the callback fixed once the message is built.
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the title of the MessageBox.
        /// </summary>
        /// <value>The value to show as the title on the MessageBox.</value>
        public string Caption
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the default result which results if the user
        /// dismisses the MessageBox using the Windows physical Back button.
        /// </summary>
        /// <value>A <see cref="System.Windows.MessageBoxResult" /> value that indicates
        /// the default result of the MessageBox.</value>
        public MessageBoxResult DefaultResult
        {
            // Like Button and Caption, this is left at its default unless the sender sets it after
            // construction.
            get;
            set;
        }

        /// <summary>
        /// Executes the <see cref="Callback" />Action, if it is not null.
        /// </summary>
        /// <param name="result">The result of the MessageBox (will be sent as a parameter
        /// to the Action).</param>
        public void ProcessCallback(MessageBoxResult result)
        {
            // The null check is what lets constructors accept a null callback.
            if (Callback != null)
            {
                Callback(result);
            }
        }
    }
}
