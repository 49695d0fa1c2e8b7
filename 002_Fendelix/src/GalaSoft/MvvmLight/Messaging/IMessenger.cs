using System;

namespace GalaSoft.MvvmLight.Messaging
{
    /// <summary>
    /// A messenger that delivers messages to registered recipients.
    /// </summary>
    public interface IMessenger
    {
        /// <summary>
        /// Registers a recipient for messages of type TMessage.
        /// </summary>
        /// <typeparam name="TMessage">The type of message to register for.</typeparam>
        /// <param name="recipient">The recipient of the messages.</param>
        /// <param name="action">The action executed when a message is sent.</param>
        void Register<TMessage>(object recipient, Action<TMessage> action);

        /// <summary>
        /// Registers a recipient for messages of type TMessage sent with the given token.
        /// </summary>
        /// <typeparam name="TMessage">The type of message to register for.</typeparam>
        /// <param name="recipient">The recipient of the messages.</param>
        /// <param name="token">A token for the messaging channel.</param>
        /// <param name="action">The action executed when a message is sent.</param>
        void Register<TMessage>(object recipient, object token, Action<TMessage> action);

        /// <summary>
        /// Registers a recipient for messages of type TMessage sent with the given token.
        /// </summary>
        /// <typeparam name="TMessage">The type of message to register for.</typeparam>
        /// <param name="recipient">The recipient of the messages.</param>
        /// <param name="token">A token for the messaging channel.</param>
        /// <param name="receiveDerivedMessagesToo">Whether messages of derived types are received as well.</param>
        /// <param name="action">The action executed when a message is sent.</param>
        void Register<TMessage>(object recipient, object token, bool receiveDerivedMessagesToo, Action<TMessage> action);

        /// <summary>
        /// Registers a recipient for messages of type TMessage.
        /// </summary>
        /// <typeparam name="TMessage">The type of message to register for.</typeparam>
        /// <param name="recipient">The recipient of the messages.</param>
        /// <param name="receiveDerivedMessagesToo">Whether messages of derived types are received as well.</param>
        /// <param name="action">The action executed when a message is sent.</param>
        void Register<TMessage>(object recipient, bool receiveDerivedMessagesToo, Action<TMessage> action);

        /// <summary>
        /// Sends a message to registered recipients.
        /// </summary> 
        /// <typeparam name="TMessage">The type of message.</typeparam>
        /// <param name="message">The message to send.</param>
        void Send<TMessage>(TMessage message);

        /// <summary>
        /// Sends a message to registered recipients of type TTarget.
        /// </summary> 
        /// <typeparam name="TMessage">The type of message.</typeparam>
        /// <typeparam name="TTarget">The type of recipients that receive the message.</typeparam>
        /// <param name="message">The message to send.</param>
        void Send<TMessage, TTarget>(TMessage message);

        /// <summary>
        /// Sends a message to recipients registered with the given token.
        /// </summary> 
        /// <typeparam name="TMessage">The type of message.</typeparam>
        /// <param name="message">The message to send.</param>
        /// <param name="token">A token for the messaging channel.</param>
        void Send<TMessage>(TMessage message, object token);

        /// <summary>
        /// Unregisters a recipient completely.
        /// </summary>
        /// <param name="recipient">The recipient to unregister.</param>
        void Unregister(object recipient);

        /// <summary>
        /// Unregisters a recipient for messages of type TMessage.
        /// </summary>
        /// <typeparam name="TMessage">The type of message.</typeparam>
        /// <param name="recipient">The recipient to unregister.</param>
        void Unregister<TMessage>(object recipient);

        /// <summary>
        /// Unregisters a recipient for messages of type TMessage sent with the given token.
        /// </summary>
        /// <typeparam name="TMessage">The type of message.</typeparam>
        /// <param name="recipient">The recipient to unregister.</param>
        /// <param name="token">A token for the messaging channel.</param>
        void Unregister<TMessage>(object recipient, object token);

        /// <summary>
        /// Unregisters the given action of a recipient for messages of type TMessage.
        /// </summary>
        /// <typeparam name="TMessage">The type of message.</typeparam>
        /// <param name="recipient">The recipient to unregister.</param>
        /// <param name="action">The action to unregister.</param>
        void Unregister<TMessage>(object recipient, Action<TMessage> action);

        /// <summary>
        /// Unregisters the given action of a recipient for messages of type TMessage sent with the given token.
        /// </summary>
        /// <typeparam name="TMessage">The type of message.</typeparam>
        /// <param name="recipient">The recipient to unregister.</param>
        /// <param name="token">A token for the messaging channel.</param>
        /// <param name="action">The action to unregister.</param>
        void Unregister<TMessage>(object recipient, object token, Action<TMessage> action);
    }
}
