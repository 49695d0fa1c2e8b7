namespace GalaSoft.MvvmLight.Messaging
{
    /// <summary>
    /// A message that communicates that a property changed on the sender object.
    /// </summary>
    /// <typeparam name="T">The type of the Sender property value.</typeparam>
    public class PropertyChangedMessage<T> : PropertyChangedMessageBase
    {
        /// <summary>
        /// Gets the property's value before the change.
        /// </summary>
        public T OldValue { get; private set; }

        /// <summary>
        /// Gets the property's value after the change.
        /// </summary>
        public T NewValue { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyChangedMessage{T}" /> class.
        /// </summary>
        /// <param name="sender">The sender of the messenger.</param>
        /// <param name="oldValue">The property's value before the change.</param>
        /// <param name="newValue">The property's value after the change.</param>
        /// <param name="propertyName">The name of the property that changed.</param>
        public PropertyChangedMessage(object sender, T oldValue, T newValue, string propertyName)
            : base(sender, propertyName)
        {
            // The sender and property name are kept by the base class; this type only adds the
            // typed before and after values.
            OldValue = oldValue;
            NewValue = newValue;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyChangedMessage{T}" /> class.
        /// </summary>
        /// <param name="oldValue">The property's value before the change.</param>
        /// <param name="newValue">The property's value after the change.</param>
        /// <param name="propertyName">The name of the property that changed.</param>
        public PropertyChangedMessage(T oldValue, T newValue, string propertyName)
            : base(propertyName)
        {
            // No sender is given, so the base class receives only the property name; recipients
            // cannot filter on who sent it.
            OldValue = oldValue;
            NewValue = newValue;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyChangedMessage{T}" /> class.
        /// </summary>
        /// <param name="sender">The sender of the messenger.</param>
        /// <param name="target">The intended target of the PropertyChangedMessage.</param>
        /// <param name="oldValue">The property's value before the change.</param>
        /// <param name="newValue">The property's value after the change.</param>
        /// <param name="propertyName">The name of the property that changed.</param>
        public PropertyChangedMessage(object sender, object target, T oldValue, T newValue, string propertyName)
            : base(sender, target, propertyName)
        {
            // The target is passed to the base class so the message can be aimed at one recipient;
            // the values are stored exactly as with the other constructors.
            OldValue = oldValue;
            NewValue = newValue;
        }
    }
}
