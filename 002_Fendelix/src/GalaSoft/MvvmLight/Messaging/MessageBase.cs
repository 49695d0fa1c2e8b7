namespace GalaSoft.MvvmLight.Messaging 
{
    /// <summary>
    /// The base class used for all MvvmLight messages. Use this class if your message does
    /// not need to have a payload, but only needs to signal something to its recipients. Otherwise
    /// use the <see cref="GenericMessage{T}"/> subclass.
    /// </summary>
    public class MessageBase
    {
        /// <summary>
        /// Initializes a new instance of the MessageBase class.
        /// </summary>
        public MessageBase()
        {
        }

        /// <summary>
        /// Initializes a new instance of the MessageBase class.
        /// </summary>
        /// <param name="sender">The message's sender.</param>
        public MessageBase(object sender)
        {
            Sender = sender;
        }

        /// <summary>
        /// Initializes a new instance of the MessageBase class.
        /// </summary>
        /// <param name="sender">The message's sender.</param>
        /// <param name="target">The message's intended target.
        /// This parameter can be used to give an indication as to whom the message was intended for.</param>
        public MessageBase(object sender, object target)
            : this(sender)
        {
            Target = target;
        }

        /// <summary>
        /// Gets the sender of the message, or <see langword="null" /> if the
        /// sender was not specified when the message was created.
        /// </summary>
        public object Sender { get; protected set; }

        /// <summary>
        /// Gets the intended target of the message, or <see langword="null" /> if the
        /// target was not specified when the message was created.
        /// </summary>
        public object Target { get; protected set; }
    }
}
namespace GalaSoft.MvvmLight.Messaging
{
    /// <summary>
    /// <para>If you need to broadcast a message containing some sort of data (the message
    /// payload), you can use the <see cref="GenericMessage{T}"/> class.</para>
    /// <para>The payload can be specified when creating the message, and retrieved at
    /// any time by the recipients.</para>
    /// </summary>
    /// <typeparam name="T">The type of the content contained in the message.</typeparam>
    public class GenericMessage<T> : MessageBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GenericMessage{T}" /> class.
        /// </summary>
        /// <param name="content">The message content.</param>
        public GenericMessage(T content)
        {
            Content = content;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericMessage{T}" /> class.
        /// </summary>
        /// <param name="sender">The message's sender.</param>
        /// <param name="content">The message content.</param>
        public GenericMessage(object sender, T content)
            : base(sender)
        {
            Content = content;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericMessage{T}" /> class.
        /// </summary>
        /// <param name="sender">The message's sender.</param>
        /// <param name="target">The message's intended target.
        /// This parameter can be used to give an indication as to whom the message was intended for.</param>
        /// <param name="content">The message content.</param>
        public GenericMessage(object sender, object target, T content)
            : base(sender, target)
        {
            Content = content;
        }

        /// <summary>
        /// Gets the content of the message. This could be any relevant data that
        /// needs to be passed to a message's recipients.
        /// </summary>
        public T Content { get; protected set; }
    }
}
