/*
 * Contract for conversations and their messages: lookup, opening, reading and deleting
 * conversations, sending text and picture content, typing state, quality-of-service requests, and
 * events for conversation and message changes. Setup wires in server settings, contacts, the
 * network and web tasks.
 */
using System;
using System.Collections.Generic;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Stanzas;
using Fendelix.Phone.Core.Stanzas.Incoming;
using Fendelix.Phone.Core.Stanzas.Outgoing;
using Fendelix.Phone.Core.Storage;

namespace Fendelix.Phone.Core
{
    public interface IConversationManager
    {
        event Action<Conversation, bool> OnConversationAdded;

        event Action<Conversation> OnConversationShowStatusChanged;

        event Action<Conversation> OnConversationRemoved;

        event Action<Conversation> OnConversationChanged;

        event Action<string, Conversation, Message, bool> OnMessageReceived;

        event Action<Conversation, Message> OnMessageSent;

        event Action OnStreamInitQosReturned;

        event Action<string, string> OnUpgradeToGroupConvo;

        event Action<string, byte[]> OnPictureContentReceived;

        object DialogueLock { get; }

        List<Message> GetDialogue(string identifier);

        void AddUpdateConversations(ConversationStorageContext csc);

        int UnreadConversations { get; }

        Dictionary<string, Conversation> Conversations { get; }

        Conversation GetConversation(string identifier);

        /// <summary>
        /// GroupManager calls this for each group in the roster when that group is added or
        /// updated.
        /// </summary>
        Conversation OpenConversation(string identifier);

        void DeleteConversation(string id);

        void ReadConversation(string identifier);

        void RequestQos();

        void SendMessage(Message msg);

        void SendPictureMessageContent(string appid, byte[] jpegEncoded, string contentid, Action onSuccess);

        void UpdateAmTyping(Conversation convo);

        void UpdateAmTyping(Conversation convo, bool enable);

        void Setup(ServerConfig serverConfig, IContactManager contacts, INetworkManager network, WebTaskManager webTasks);

        void Authorize(Credentials credentials);

        void Teardown();

        void PrepareForBackground();

        /// <summary>
        /// GroupManager calls this after creating a group, with the chat's contact id first and the
        /// new group id second.
        /// </summary>
        void UpgradeToGroup(string convoId, string groupId);
    }
}
