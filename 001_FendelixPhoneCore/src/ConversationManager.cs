using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Net.Crypto;
using Fendelix.Phone.Core.Stanzas;
using Fendelix.Phone.Core.Stanzas.Incoming;
using Fendelix.Phone.Core.Stanzas.Outgoing;
using Fendelix.Phone.Core.Storage;
using MessageExtensions = Fendelix.Phone.Core.Datatypes.MessageExtensions;

namespace Fendelix.Phone.Core
{
    /// <summary>
    /// Defines the <see cref="ConversationManager" />
    /// </summary>
    public class ConversationManager : IConversationManager
    {
        /// <summary>
        /// Defines the m_Conversations
        /// </summary>
        private Dictionary<string, Conversation> m_Conversations;

        /// <summary>
        /// Defines the Logger
        /// </summary>
        private ILogger Logger;

        /// <summary>
        /// Defines the m_IsAuthorized
        /// </summary>
        private bool m_IsAuthorized;

        /// <summary>
        /// Defines the m_Comm
        /// </summary>
        private INetworkManager m_Comm;

        /// <summary>
        /// Defines the m_Contacts
        /// </summary>
        private IContactManager m_Contacts;

        /// <summary>
        /// Defines the m_TaskManager
        /// </summary>
        private WebTaskManager m_TaskManager;

        /// <summary>
        /// Defines the m_ServerConfig
        /// </summary>
        private ServerConfig m_ServerConfig;

        /// <summary>
        /// Defines the m_Credentials
        /// </summary>
        private Credentials m_Credentials;

        /// <summary>
        /// Defines the m_ConversationStorageContext
        /// </summary>
        private ConversationStorageContext m_ConversationStorageContext;

        /// <summary>
        /// Defines the m_StorageLoaded
        /// </summary>
        private ManualResetEvent m_StorageLoaded;

        /// <summary>
        /// Events that are raised when a side panel item should be added
        /// Fires for both existing conversations as well as new ones
        /// </summary>
        public event Action<Conversation, bool> OnConversationAdded = (a, b) => { };

        /// <summary>
        /// action fired when a conversation is deleted
        /// </summary>
        public event Action<Conversation> OnConversationRemoved = a => { };

        /// <summary>
        /// action fired when a conversation's hide state changes
        /// </summary>
        public event Action<Conversation> OnConversationShowStatusChanged = a => { };

        /// <summary>
        /// Events that are raised when the unread status of a side panel item changes
        /// </summary>
        public event Action<Conversation> OnConversationChanged = a => { };

        /// <summary>
        /// Gets events that are raised when a message is sent
        /// </summary>
        public event Action<Conversation, Message> OnMessageSent = (a, b) => { };

        /// <summary>
        /// Events that are raised when we are initialized after an xmpp handshake.
        /// Oh, I guess it's the first qos we receive after logging in.
        /// </summary>
        public event Action OnStreamInitQosReturned = () => { };

        /// <summary>
        /// Gets events that are raised when a Contact must be upgraded from Contact to group contact
        /// </summary>
        public event Action<string, string> OnUpgradeToGroupConvo = (a, b) => { };

        /// <summary>
        /// gets events that are raised when we receive a message
        /// </summary>
        public event Action<string, Conversation, Message, bool> OnMessageReceived = (a, b, c, d) => { };

        /// <summary>
        /// gets events that are raised when we receive picture content
        /// </summary>
        public event Action<string, byte[]> OnPictureContentReceived = (a, b) => { };

        /// <summary>
        /// gets a dictionary of all conversations on the server
        /// </summary>
        public Dictionary<string, Conversation> Conversations { get { return m_Conversations; } }

        private long m_QosPollingInterval = 60000;

        /// <summary>
        /// gets the number of unread conversations
        /// </summary>
        public int UnreadConversations
        {
            get
            {
                // Hidden conversations are not counted, even if unread.
                return m_Conversations.Values.Where(convo => convo.IsUnread && convo.ShowConversation).Count();
            }
        }

        // Exposes the lock object of the dialogues
        public object DialogueLock { get { return m_ConversationStorageContext.DialogueLock; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConversationManager"/> class.
        /// </summary>
        /// <param name="logger">The logger <see cref="ILogger"/></param>
        public ConversationManager(ILogger logger)
        {
            Logger = logger.Get("Conversations");
            m_Conversations = new Dictionary<string, Conversation>();
            m_StorageLoaded = new ManualResetEvent(false);
        }

        /// <summary>
        /// The Setup method
        /// </summary>
        /// <param name="serverConfig">The serverConfig <see cref="ServerConfig"/></param>
        /// <param name="contacts">The contacts <see cref="IContactManager"/></param>
        /// <param name="network">The network <see cref="INetworkManager"/></param>
        /// <param name="webTasks">The webTasks <see cref="WebTaskManager"/></param>
        public void Setup(ServerConfig serverConfig, IContactManager contacts, INetworkManager network, WebTaskManager webTasks)
        {
            m_ServerConfig = serverConfig;
            m_Comm = network;
            m_Contacts = contacts;
            m_TaskManager = webTasks;

            //start listening for incoming messages
            m_Comm.StanzaRouter.OnStanzaReceived += new IncomingStanzaRouter.StanzaReceived(OnStanzaReceived);
            m_Comm.OnOutgoingIqExpected += OutgoingIqExpected;

            m_Contacts.OnFriendStatusChanged += OnFriendStatusChanged;
            m_Contacts.OnBlockStatusChanged += OnBlockStatusChanged;
        }

        /// <summary>
        /// The Teardown method
        /// </summary>
        public void Teardown()
        {
            // Saves before unhooking, so nothing written by late events is lost. Storage may not
            // be attached yet.
            if (m_ConversationStorageContext != null)
            {
                m_ConversationStorageContext.ForceSave(true);
            }

            // A new delegate for the same method and target compares equal, so this removes the
            // handler added in Setup.
            m_Comm.StanzaRouter.OnStanzaReceived -= new IncomingStanzaRouter.StanzaReceived(OnStanzaReceived);
            m_Comm.OnOutgoingIqExpected -= OutgoingIqExpected;
            m_Contacts.OnFriendStatusChanged -= OnFriendStatusChanged;
            m_Contacts.OnBlockStatusChanged -= OnBlockStatusChanged;
        }

        /// <summary>
        /// The PrepareForBackground method
        /// </summary>
        public void PrepareForBackground()
        {
            // Forces a save before the app is backgrounded.
            if (m_ConversationStorageContext != null)
            {
                m_ConversationStorageContext.ForceSave(true);
            }
        }

        /// <summary>
        /// The GetDialogue method
        /// </summary>
        /// <param name="identifier">The identifier <see cref="string"/></param>
        /// <returns>The <see cref="List{Message}"/></returns>
        public List<Message> GetDialogue(string identifier)
        {
            // Loads the dialogue so the indexer below finds the entry. The returned list is the
            // one other methods change under DialogueLock.
            m_ConversationStorageContext.LoadDialogue(identifier);
            return m_ConversationStorageContext.Dialogues[identifier];
        }

        /// <summary>
        /// Re-send unsend messages
        /// </summary>
        private void ResendUnsentMessages()
        {
            // Unsubscribes itself so the resend runs once per storage load. The task-manager check
            // hooked beside it stays subscribed and runs on every stream-init QoS.
            OnStreamInitQosReturned -= ResendUnsentMessages;
            new Thread(() =>
            {
                List<Message> unsentList;
                lock (DialogueLock)
                {
                    unsentList = m_ConversationStorageContext.GetUnsentList();
                    foreach (var msg in unsentList)
                    {
                        // Messages already past Sent are dropped from the unsent list rather than
                        // resent. Only Connecting and Sent are sent again.
                        if (msg.ReadState != Message.MessageState.Connecting && msg.ReadState != Message.MessageState.Sent)
                        {
                            m_ConversationStorageContext.RemoveMessageFromUnsentList(msg);
                        }
                        else
                        {
                            var binContact = m_Contacts.GetContact(msg.BinId);
                            OutgoingMessageStanza messageStanza;
                            if (binContact.IsGroup)
                            {
                                messageStanza = OutgoingMessageStanza.CreateGroupMessage(msg);
                            }
                            else
                            {
                                messageStanza = OutgoingMessageStanza.CreateMessage(msg);
                            }

                            // C# before version 5 shares one foreach variable across all
                            // iterations, so this per-iteration copy keeps each Sent handler tied
                            // to its own message rather than to the last one in the list.
                            var sentMsg = msg;
                            messageStanza.OnStateChanged += (stanza, args) =>
                            {
                                switch (args.NewState)
                                {
                                    case "Sent":
                                        m_ConversationStorageContext.RemoveMessageFromUnsentList(sentMsg);
                                        GotReceipt(sentMsg.BinId, Message.MessageState.Sent, new List<string>() { sentMsg.Uid });
                                        break;
                                }
                            };

                            m_Comm.SendStanza(messageStanza);
                        }
                    }
                }
            }).Start();
        }

        /// <summary>
        /// The AddUpdateConversations method
        /// </summary>
        /// <param name="csc">The csc <see cref="ConversationStorageContext"/></param>
        public void AddUpdateConversations(ConversationStorageContext csc)
        {
            m_ConversationStorageContext = csc;
            m_ConversationStorageContext.Attach(this);

            // The dictionary made in the constructor is filled, not replaced: it is also the lock,
            // and a conversation opened on the comm thread while loading stays in it.
            List<Conversation> convoAdded = new List<Conversation>();
            lock (m_Conversations)
            {
                // make a NEW unique list before adding to accommodate worst-case
                // where messages are added while we're loading this up
                foreach (var storedConvo in m_ConversationStorageContext.Conversations.Cast<Conversation>().Select(c => c))
                {
                    if (storedConvo != null)
                    {
                        m_Conversations[storedConvo.Identifier] = storedConvo;
                        convoAdded.Add(storedConvo);
                    }
                }
            }

            // Released before the added events fire, so handlers that add messages do not block on
            // the wait in AddToConversation.
            m_StorageLoaded.Set();

            foreach (var convo in convoAdded)
            {
                // True marks conversations loaded from storage. GetCreateConversation raises false
                // for newly created ones.
                OnConversationAdded(convo, true);
            }
            
            // Resending and the web-task check wait for the first stream-init QoS, so they run
            // only once the stream is up.
            OnStreamInitQosReturned += ResendUnsentMessages;
            OnStreamInitQosReturned += () => m_TaskManager.Check();
        }

        /// <summary>
        /// The Authorize method
        /// </summary>
        /// <param name="credentials">The credentials <see cref="Credentials"/></param>
        public void Authorize(Credentials credentials)
        {
            m_Credentials = credentials;
            m_IsAuthorized = true;
        }

        /// <summary>
        /// The SendPictureMessageContent method
        /// </summary>
        /// <param name="appid">The appid <see cref="string"/></param>
        /// <param name="jpegEncoded">The jpegEncoded <see cref="byte[]"/></param>
        /// <param name="contentid">The contentid <see cref="string"/></param>
        /// <param name="onSuccess">The onSuccess <see cref="Action"/></param>
        public void SendPictureMessageContent(string appid, byte[] jpegEncoded, string contentid, Action onSuccess)
        {
            // The content id is appended to the upload URL, and the same id goes into the
            // verification hash.
            var newWebTask = new WebTask(new Uri(m_ServerConfig.ChatPicUploadUrl + contentid), jpegEncoded);
            // The upload is retried with backoff by the task manager.
            newWebTask.BackoffRetry = true;
            newWebTask.OnStateChanged += (sender, state, description) =>
            {
                // onSuccess runs only on completion and may be null.
                if (state == WebTask.State.STATE_COMPLETE && onSuccess != null)
                {
                    onSuccess();
                }
            };

            // The server checks this SHA-1 of a fixed prefix, the content id and the app id, so
            // all three must match the other headers and the URL.
            newWebTask.Headers["x-fendelix-verification"] = FormatHelper.Sha1Hash("<CONTENT_UPLOAD_SALT>" + contentid + appid);
            newWebTask.Headers["x-fendelix-app-id"] = appid;
            // The whole JPEG is sent as a single chunk numbered 0, with its size in bytes and its
            // MD5.
            newWebTask.Headers["x-fendelix-content-chunks"] = "1";
            newWebTask.Headers["x-fendelix-content-extension"] = "jpeg";
            newWebTask.Headers["x-fendelix-content-size"] = jpegEncoded.Length.ToString();
            newWebTask.Headers["x-fendelix-chunk-number"] = "0";
            newWebTask.Headers["x-fendelix-chunk-md5"] = MD5Core.GetHashString(jpegEncoded);

            m_TaskManager.Enqueue(newWebTask);
        }

        /// <summary>
        /// The SendMessage method
        /// </summary>
        /// <param name="msg">The msg <see cref="Message"/></param>
        public void SendMessage(Message msg)
        {
            var binContact = m_Contacts.GetContact(msg.BinId);
            // Ensures the conversation exists even when the message is not added to the list.
            OpenConversation(msg.BinId);
            if (msg.AddToMessageList)
            {
                AddToConversation(null, msg, OpenConversation(msg.BinId), binContact.IsGroup);
            }

            OutgoingMessageStanza outgoingMessage;
            if (binContact.IsGroup)
            {
                outgoingMessage = OutgoingMessageStanza.CreateGroupMessage(msg);
            }
            else
            {
                outgoingMessage = OutgoingMessageStanza.CreateMessage(msg);
            }

            // Only listed messages get a Sent handler that clears them from the unsent list. Other
            // messages, such as typing notices, are not tracked.
            if (msg.AddToMessageList)
            {
                outgoingMessage.OnStateChanged += (stanza, args) =>
                {
                    switch (args.NewState)
                    {
                        case "Sent":
                            m_ConversationStorageContext.RemoveMessageFromUnsentList(msg);
                            GotReceipt(msg.BinId, Message.MessageState.Sent, new List<string>() { msg.Uid });
                            break;
                    }
                };
            }

            m_Comm.SendStanza(outgoingMessage);
        }

        /// <summary>
        /// The AddToConversation method
        /// </summary>
        /// <param name="qosId">The qosId <see cref="string"/></param>
        /// <param name="m">The m <see cref="Message"/></param>
        /// <param name="convo">The convo <see cref="Conversation"/></param>
        /// <param name="isGroupMessage">The isGroupMessage <see cref="bool"/></param>
        /// <returns>The <see cref="bool"/></returns>
        private bool AddToConversation(string qosId, Message m, Conversation convo, bool isGroupMessage)
        {
            // Blocks until AddUpdateConversations has loaded storage. Callers may run on the comm
            // thread before loading finishes.
            m_StorageLoaded.WaitOne();
            m.AddedTimestamp = DateTime.Now;

            Contact correspondent = m_Contacts.GetContact(convo.Identifier);
            // An outgoing, user-written message to someone outside the roster adds them as a
            // friend. The result callback is ignored.
            if (m.Outgoing && m.IsUserGenerated && !correspondent.IsInRoster && !correspondent.IsGroup)
            {
                m_Contacts.AddFriend(correspondent.Identifier, ar => { });
            }

            // A group message for a non-group contact is allowed only if that contact is a stub,
            // which is replaced by a group stub. Otherwise this throws.
            if (!correspondent.IsGroup && isGroupMessage)
            {
                if (correspondent.IsStub)
                {
                    m_Contacts.AddUpdateContact(Contact.CreateGroupStub(correspondent.Identifier));
                }
                else
                {
                    throw new Exception("Trying to add group message to a non-group member.");
                }
            }

            // The flag is true only for live messages. History arrives with a qosId.
            convo.AddMessage(m, qosId == null);
            if (m.Outgoing)
            {
                OnMessageSent(convo, m);         
            }
            else
            {
                // The sender's block state is passed along so listeners can decide how to present
                // the message.
                OnMessageReceived(qosId, convo, m, m_Contacts.GetContact(m.CorrespondentId).IsBlocked);
            }

            // A hidden conversation is shown again when an unblocked correspondent writes. For
            // non-user-generated group messages it stays hidden if any member is blocked.
            if (!convo.ShowConversation && !m_Contacts.GetContact(m.CorrespondentId).IsBlocked)
            {
                bool unblockConvo = true;
                if (!m.IsUserGenerated && correspondent.IsGroup)
                {
                    foreach (string member in correspondent.GroupMembers)
                    {
                        if (m_Contacts.GetContact(member).IsBlocked)
                        {
                            unblockConvo = false;
                            break;
                        }
                    }
                }

                if (unblockConvo)
                {
                    convo.SetShowConversation(true);
                    OnConversationShowStatusChanged(convo);
                }
            }

            // History batches skip this per message. AddMessagesFromHistory notifies each
            // conversation once at the end.
            if (qosId == null)
            {
                convo.NotifyAllPropertiesChanged();
            }

            OnConversationChanged(convo);

            return true;
        }

        /// <summary>
        /// The AddMessagesFromHistory method
        /// </summary>
        /// <param name="flushed">The flushed <see cref="List{IncomingMessage}"/></param>
        /// <param name="qosid">The qosid <see cref="string"/></param>
        private void AddMessagesFromHistory(List<IncomingMessage> flushed, string qosid)
        {
            // called on the comm thread, wait for the storage context to finish loading
            m_StorageLoaded.WaitOne();
      
            // Collects each conversation once. For example, five flushed messages across two bins
            // give two notifications, not five.
            Dictionary<string, Conversation> uniqueConvo = new Dictionary<string, Conversation>();

            foreach (var message in flushed)
            {
                if (!uniqueConvo.ContainsKey(message.BinId))
                {
                    uniqueConvo.Add(message.BinId, OpenConversation(message.BinId));
                }

                AddMessage(message, qosid);
            }

            foreach (var convo in uniqueConvo.Values)
            {
                convo.NotifyAllPropertiesChanged();
            }
        }

        /// <summary>
        /// The GotReceipt method
        /// </summary>
        /// <param name="binId">The binId <see cref="string"/></param>
        /// <param name="receipt">The receipt <see cref="Message.MessageState"/></param>
        /// <param name="messageIds">The messageIds <see cref="List{string}"/></param>
        private void GotReceipt(string binId, Message.MessageState receipt, List<string> messageIds)
        {
            Conversation convo = OpenConversation(binId);
            var contact = m_Contacts.GetContact(binId);
            // A receipt for a one-on-one bin is also applied to every group whose originator is
            // that bin, because UpgradeToGroup copied that chat's messages into the group. Group
            // ids never recurse further, since this branch skips groups.
            if (!contact.IsGroup)
            {
                // bubble receipt up to parent groups
                foreach (Contact iGroup in m_Contacts.AllContacts.ToList())
                {
                    if (iGroup.IsGroup && binId.Equals(iGroup.GroupOriginator))
                    {
                        GotReceipt(iGroup.Identifier, receipt, messageIds);
                    }
                }
            }

            // Dialogue contents are read and changed only under DialogueLock, the same lock the
            // resend thread and the block handlers take.
            lock (DialogueLock)
            {
                m_ConversationStorageContext.LoadDialogue(binId);
                foreach (var msg in m_ConversationStorageContext.Dialogues[binId])
                {
                    if (msg.Outgoing && messageIds.Contains(msg.Uid))
                    {
                        msg.ReadState = receipt;
                        // Keeps the conversation summary's last-message state in step with the
                        // message itself.
                        if (msg.Uid.Equals(convo.LastMessageId))
                        {
                            convo.SetLastMessageReadState(receipt);
                        }
                    }
                }

                OnConversationChanged(convo);
            }
        }

        /// <summary>
        /// The OpenConversation method
        /// </summary>
        /// <param name="identifier">The identifier <see cref="string"/></param>
        /// <returns>The <see cref="Conversation"/></returns>
        public Conversation OpenConversation(string identifier)
        {
            return GetCreateConversation(identifier, true);
        }

        /// <summary>
        /// The GetConversation method
        /// </summary>
        /// <param name="identifier">The identifier <see cref="string"/></param>
        /// <returns>The <see cref="Conversation"/></returns>
        public Conversation GetConversation(string identifier)
        {
            return GetCreateConversation(identifier, false);
        }

        /// <summary>
        /// The GetCreateConversation method
        /// </summary>
        /// <param name="identifier">The identifier <see cref="string"/></param>
        /// <param name="createNew">The createNew <see cref="bool"/></param>
        /// <returns>The <see cref="Conversation"/></returns>
        private Conversation GetCreateConversation(string identifier, bool createNew)
        {
            bool bSendEvent = false;
            Conversation convo;
            lock (m_Conversations)
            {
                if (!m_Conversations.ContainsKey(identifier))
                {
                    if (createNew)
                    {
                        Contact contact = m_Contacts.GetContact(identifier);

                        // if lazy loaded group is a GN, and we are a part of the group, mark as unblocked
                        bool hideConversation = true;
                        if(contact.IsGroup && contact.IsInRoster && !m_Conversations.ContainsKey(contact.Identifier))
                        {
                            hideConversation = false;
                            foreach(var member in contact.GroupMembers.Cast<string>().Select(member => m_Contacts.GetContact(member)))
                            {
                                if (member.IsBlocked)
                                {
                                    hideConversation = true;
                                    break;
                                }
                            }
                        }

                        convo = new Conversation(identifier, !hideConversation);
                        m_Conversations[identifier] = convo;
                        bSendEvent = true;
                    }
                    else
                    {
                        // Returns null when the conversation does not exist and creation was not
                        // requested. GetConversation callers must check for this.
                        return null;
                    }
                }

                convo = m_Conversations[identifier];
            }

            // The added event is raised outside the m_Conversations lock, so handlers can call
            // back into this manager without holding it.
            if (bSendEvent)
            {
                OnConversationAdded(convo, false);
            }

            return convo;
        }

        /// <summary>
        /// action for qos polling timer
        /// </summary>
        /// <param name="interval">The interval <see cref="long"/></param>
        private void SetQosPollingInterval(long interval)
        {
            // Each QoS response replaces the polling interval.
            m_QosPollingInterval = interval;
        }

        /// <summary>
        /// The OutgoingIqExpected method
        /// </summary>
        /// <param name="iq">The iq <see cref="OutgoingXmppIq"/></param>
        private void OutgoingIqExpected(OutgoingXmppIq iq)
        {
            // Hooks every outgoing QosRequest, including ones sent by other code, so all responses
            // flow through QosStateChanged.
            if (iq is QosRequest)
            {
                iq.OnStateChanged += QosStateChanged;
            }
        }

        /// <summary>
        /// given a qos request, fire qos return event (tell all messages sent during qos to be acked)
        /// </summary>
        /// <param name="stanza">The stanza <see cref="OutgoingXmppStanza"/></param>
        /// <param name="args">The args <see cref="StateChangedEventArgs"/></param>
        private void QosStateChanged(OutgoingXmppStanza stanza, StateChangedEventArgs args)
        {
            var qos = stanza as QosRequest;
            if(qos == null)
                return;

            switch(args.NewState)
            {
                case "Responded":
                    // Update our polling interval
                    SetQosPollingInterval(qos.PollingInterval);

                    // Add messages from history to the conversation manager
                    if (qos.MessagesFlushed != null && qos.MessagesFlushed.Count > 0)
                    {
                        var cleanHistory = new List<IncomingMessage>();
                        foreach (var msg in qos.MessagesFlushed)
                        {
                            cleanHistory.Add(msg);
                        }

                        AddMessagesFromHistory(cleanHistory, qos.Id);

                        // Acknowledges the flushed batch with a new QosRequest carrying it and the
                        // more-available flag. Its response comes back into this method, so paging
                        // continues until a response flushes nothing.
                        if (cleanHistory.Count > 0)
                        {
                            var ackRequest = new QosRequest(cleanHistory, qos.IsMoreAvailable);
                            ackRequest.OnStateChanged += QosStateChanged;
                            m_Comm.SendStanza(ackRequest);
                        }
                    }

                    // Set up completion logic
                    if (qos.StreamInit)
                    {
                        // Marks the first QoS response after login for timing.
                        Helpers.Timing.Mark("QoS returned");
                        OnStreamInitQosReturned();
                    }

                    break;
                // A failed stream-init QoS still fires the event, so unsent messages and web tasks
                // are not held up waiting for a response.
                case "Exception":
                    if (qos.StreamInit)
                    {
                        OnStreamInitQosReturned();
                    }
                    break;
            }
        }

        /// <summary>
        /// The RequestQos method
        /// </summary>
        public void RequestQos()
        {
            // Does nothing until Authorize has been called.
            if (!m_IsAuthorized)
            {
                return;
            }

            var qos = new QosRequest();
            qos.OnStateChanged += QosStateChanged;
            m_Comm.SendStanza(qos);
        }

        /// <summary>
        /// The ReadConversation method
        /// </summary>
        /// <param name="identifier">The identifier <see cref="string"/></param>
        public void ReadConversation(string identifier)
        {
            var readReceiptsToSend = new Dictionary<string, Dictionary<string, List<Message>>>();
            var convo = GetConversation(identifier);
            if (convo == null)
            {
                return;
            }

            List<Message> unreadMessages;

            lock (DialogueLock)
            {
                m_ConversationStorageContext.LoadDialogue(identifier);
                // Picks incoming messages that want a read receipt and are not yet Received or
                // Failed.
                unreadMessages = m_ConversationStorageContext.Dialogues[identifier].Cast<Message>().Where(m =>
                        !m.Outgoing && m.ReadState != Message.MessageState.Received && m.ReadState != Message.MessageState.Failed && m.RequestReadReceipt).ToList();

                // Returns early without marking read when nothing is pending and the conversation
                // is not unread.
                if (unreadMessages.Count() == 0 && !convo.IsUnread)
                {
                    return;
                }

                // Read receipts happen here to mitigate the possibility that we'll race Apache
                foreach (var msg in unreadMessages)
                {
                    msg.ReadState = Message.MessageState.Received;
                    if (msg.Uid.Equals(convo.LastMessageId))
                    {
                        convo.SetLastMessageReadState(Message.MessageState.Received);
                        OnConversationChanged(convo);
                    }

                    if (msg.RequestReadReceipt)
                    {
                        // Receipts are grouped by bin, then by sender, giving one stanza per
                        // sender. Two senders in one group give two stanzas.
                        if (!readReceiptsToSend.ContainsKey(msg.BinId))
                        {
                            readReceiptsToSend.Add(msg.BinId, new Dictionary<string, List<Message>>());
                        }

                        var dict = readReceiptsToSend[msg.BinId];
                        if (!dict.ContainsKey(msg.CorrespondentId))
                        {
                            dict.Add(msg.CorrespondentId, new List<Message>());
                        }

                        dict[msg.CorrespondentId].Add(msg);
                    }
                }
            }

            // Send the read receipts
            foreach (var convoToSend in readReceiptsToSend.Values)
            {
                foreach (var stanzaToSend in convoToSend.Values)
                {
                    // The timestamp is server time in Unix epoch milliseconds, not local time.
                    var receipt = new OutgoingReceiptStanza(stanzaToSend, DateUtils.ToUnixEpochMillis(m_Comm.CurrentServerTime));
                    m_Comm.SendStanza(receipt);
                }
            }

            convo.MarkAsRead();
            OnConversationChanged(convo);
        }

        /// <summary>
        /// Here when we receive a new message
        /// </summary>
        /// <param name="router">The router <see cref="IncomingStanzaRouter"/></param>
        /// <param name="message">The message <see cref="IncomingXmppStanza"/></param>
        private void OnStanzaReceived(IncomingStanzaRouter router, IncomingXmppStanza message)
        {
            AddMessage(message as IncomingMessage, null);
        }

        /// <summary>
        /// Add message to memory and db
        /// </summary>
        /// <param name="message">The message <see cref="IncomingMessage"/></param>
        /// <param name="qosid">The qosid <see cref="string"/></param>
        private void AddMessage(IncomingMessage message, string qosid)
        {
            m_Contacts.GetExistingContact(message.BinId);

            // Live messages that need an ack get their own QosRequest. History messages (qosid
            // set) are acknowledged by the batch request in QosStateChanged instead.
            if (message != null && message.NeedsAck && qosid == null)
            {
                var qos = new QosRequest(message);
                qos.OnStateChanged += QosStateChanged;
                m_Comm.SendStanza(qos);
            }

            switch (message.StanzaType)
            {
                case IncomingXmppStanza.Type.ChatMessage:
                    var cMsg = message as IncomingChatMessage;
                    if (cMsg == null || cMsg.Message == null)
                    {
                        return;
                    }

                    // Add the message to the conversation
                    var m = cMsg.Message;

                    // Process the extensions
                    var groupAdminInfo = MessageExtensions.GroupAdminInfo.Extract(m);
                    if (groupAdminInfo != null)
                    {
                        // Group membership, name and ack changes are applied only from live
                        // messages. Replayed history does not overwrite the current group state.
                        if (qosid == null)
                        {
                            if (groupAdminInfo.RequireAck || groupAdminInfo.Added.Count > 0 || groupAdminInfo.Removed.Count > 0 || groupAdminInfo.GroupName != null)
                            {
                                var oldContact = m_Contacts.GetGroup(groupAdminInfo.Id, true);
                                var newContact = oldContact.CreateCopy();

                                newContact.RequireAck = groupAdminInfo.RequireAck;
                                foreach (var added in groupAdminInfo.Added)
                                {
                                    newContact.AddMember(added);
                                }

                                foreach (var removed in groupAdminInfo.Removed)
                                {
                                    newContact.RemoveMember(removed);
                                }

                                // A message that only adds or removes members names no group:
                                // the name the group has stays.
                                if (groupAdminInfo.GroupName != null)
                                {
                                    newContact.DisplayName = groupAdminInfo.GroupName;
                                }
                                newContact.IsStub = false;
                                newContact.IsInRoster = true;
                                m_Contacts.AddUpdateContact(newContact);

                                // kick off an update to populate the roster
                                m_Contacts.RequestContactUpdates();
                            }
                        }

                        // A creator on the admin info means a one-on-one chat became this group.
                        // Its messages are copied over on every such message, live or history.
                        if (groupAdminInfo.Creator != null)
                        {
                            UpgradeToGroup(groupAdminInfo.Creator, groupAdminInfo.Id);
                        }
                    }

                    var isTyping = MessageExtensions.IsTyping.Extract(m);
                    if (isTyping != null)
                    {
                        // Typing notices from history are stale and ignored. Only live ones change
                        // the indicator.
                        if (qosid == null)
                        {
                            var isTypingConvo = OpenConversation(m.BinId);
                            if (isTyping.Typing)
                            {
                                isTypingConvo.SetIsTyping(m_Contacts.GetContact(cMsg.FromId).FirstName, DateTime.Now);
                            }
                            else
                            {
                                // Clearing uses an empty name and DateTime.MinValue as the "not
                                // typing" state.
                                isTypingConvo.SetIsTyping(string.Empty, DateTime.MinValue);
                            }
                        }
                    }

                    if (m.AddToMessageList)
                    {
                        // A message is treated as a group message exactly when it carries group
                        // admin info.
                        AddToConversation(qosid, m, OpenConversation(m.BinId), (groupAdminInfo != null));
                    }

                    break;

                case IncomingXmppStanza.Type.ReceiptMessage:
                    var rMsg = message as IncomingReceiptMessage;
                    if (rMsg != null)
                    {
                        GotReceipt(rMsg.BinId, rMsg.ReceiptType, rMsg.MessageIds);
                    }

                    break;

                case IncomingXmppStanza.Type.ErrorMessage:
                    var eMsg = message as IncomingErrorMessage;
                    if (eMsg != null)
                    {
                        GotReceipt(eMsg.BinId, Message.MessageState.Failed, new List<string>() { eMsg.MsgId });
                    }

                    break;
            }
        }

        /// <summary>
        /// The UpdateAmTyping method
        /// </summary>
        /// <param name="convo">The convo <see cref="Conversation"/></param>
        /// <param name="enable">The enable <see cref="bool"/></param>
        public void UpdateAmTyping(Conversation convo, bool enable)
        {
            // Skips sending a stop-typing message when not typing. Each call with enable set sends
            // a start message again.
            if (!convo.AmTyping && !enable)
            {
                return;
            }

            convo.AmTyping = enable;
            // Goes through SendMessage with server time.
            SendMessage(Message.OutgoingIsTypingMessage(enable, convo.Identifier, m_Comm.CurrentServerTime));
        }

        /// <summary>
        /// The UpdateAmTyping method
        /// </summary>
        /// <param name="convo">The convo <see cref="Conversation"/></param>
        public void UpdateAmTyping(Conversation convo)
        {
            UpdateAmTyping(convo, true);
        }

        /// <summary>
        /// The OnFriendStatusChanged method
        /// </summary>
        /// <param name="eventArgs">The eventArgs <see cref="FriendStatusEventArgs"/></param>
        private void OnFriendStatusChanged(FriendStatusEventArgs eventArgs)
        {
            // Removing a friend deletes the conversation. Adding one changes nothing here.
            if (!eventArgs.FriendAdded)
            {
                DeleteConversation(eventArgs.ContactChanged.Identifier);
            }
        }

        /// <summary>
        /// The OnBlockStatusChanged method
        /// </summary>
        /// <param name="eventArgs">The eventArgs <see cref="BlockStatusEventArgs"/></param>
        private void OnBlockStatusChanged(BlockStatusEventArgs eventArgs)
        {
            // Takes m_Conversations before DialogueLock. Other code that needs both should use the
            // same order.
            lock (m_Conversations)
            {
                var id = eventArgs.ContactChanged.Identifier;
                if (eventArgs.Blocked)
                {
                    // Hide the conversation if we are blocking the user
                    if (m_Conversations.ContainsKey(id))
                    {
                        m_Conversations[id].SetShowConversation(false);
                        OnConversationShowStatusChanged(m_Conversations[id]);
                    }

                    // Hide groups that contain the user
                    lock (DialogueLock)
                    {
                        var groups = m_Contacts.AllContacts.Cast<Contact>().Where(c => c.IsGroup && c.HasMember(id)).Select(c => c.Identifier);

                        foreach (var groupId in groups)
                        {
                            m_ConversationStorageContext.LoadDialogue(groupId);
                            Conversation convo;
                            m_Conversations.TryGetValue(groupId, out convo);
                            if (convo != null && convo.ShowConversation)
                            {
                                // A group stays visible only if some incoming, user-written
                                // message came from a contact who is still unblocked.
                                bool hideConvo = true;

                                // Hide the group if all user-sent (non-receipt, non-error) messages are to blocked contacts
                                foreach (Message msg in m_ConversationStorageContext.Dialogues[groupId])
                                {
                                    if (msg.IsUserGenerated && !msg.Outgoing && !m_Contacts.GetContact(msg.CorrespondentId).IsBlocked)
                                    {
                                        hideConvo = false;
                                        break;
                                    }
                                }

                                if (hideConvo)
                                {
                                    convo.SetShowConversation(false);
                                    OnConversationShowStatusChanged(convo);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Unblocking shows the one-on-one conversation again.
                    if (m_Conversations.ContainsKey(id))
                    {
                        m_Conversations[id].SetShowConversation(true);
                        OnConversationShowStatusChanged(m_Conversations[id]);
                    }

                    // Show groups that contain the user
                    lock (DialogueLock)
                    {
                        var groups = m_Contacts.AllContacts.Cast<Contact>().Where(c => c.IsGroup && c.HasMember(id)).Select(c => c.Identifier);

                        foreach (var groupId in groups)
                        {
                            m_ConversationStorageContext.LoadDialogue(groupId);
                            Conversation convo;
                            m_Conversations.TryGetValue(groupId, out convo);
                            if (convo != null && !convo.ShowConversation)
                            {
                                bool keepHidden = false;

                                // Check if all members are blocked like would be done at creation
                                var grpContact = m_Contacts.GetGroup(groupId, true);
                                foreach (var member in grpContact.GroupMembers.Cast<string>().Select(member => m_Contacts.GetContact(member)))
                                {
                                    if (member.IsBlocked)
                                    {
                                        keepHidden = true;
                                        break;
                                    }
                                }

                                if (!keepHidden)
                                {
                                    convo.SetShowConversation(true);
                                    OnConversationShowStatusChanged(convo);
                                }
                                else
                                {
                                    // Otherwise, check if any user messages are not from blocked contacts
                                    keepHidden = true;
                                    foreach (Message msg in m_ConversationStorageContext.Dialogues[groupId])
                                    {
                                        if (msg.IsUserGenerated && !msg.Outgoing && !m_Contacts.GetContact(msg.CorrespondentId).IsBlocked)
                                        {
                                            keepHidden = false;
                                            break;
                                        }
                                    }

                                    if (!keepHidden)
                                    {
                                        convo.SetShowConversation(true);
                                        OnConversationShowStatusChanged(convo);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The DeleteConversation method
        /// </summary>
        /// <param name="id">The id <see cref="string"/></param>
        public void DeleteConversation(string id)
        {
            lock (m_Conversations)
            {
                if (m_Conversations.ContainsKey(id))
                {
                    // The removed conversation is handed to listeners while m_Conversations is
                    // still locked.
                    var removedConvo = m_Conversations[id];
                    m_Conversations.Remove(id);
                    OnConversationRemoved(removedConvo);
                }
            }
        }

        /// <summary>
        /// Converts a 1-on-1 conversation into a group, moving
        /// the previous chats over to the new group
        /// </summary>
        /// <param name="convoId">id of the 1-on-1 message</param>
        /// <param name="groupId">new group id</param>
        public void UpgradeToGroup(string convoId, string groupId)
        {
            // The originator is recorded first, so receipts for the old chat also reach the group.
            m_Contacts.SetGroupOriginator(groupId, convoId);
            var convoContact = m_Contacts.GetContact(convoId);

            var oldConvo = OpenConversation(convoId);
            var newConvo = OpenConversation(groupId);

            lock (DialogueLock)
            {
                m_ConversationStorageContext.LoadDialogue(convoId);
                foreach (var messageC in m_ConversationStorageContext.Dialogues[convoId])
                {
                    var messageG = messageC.Clone();
                    // Copies are retargeted to the group bin, while the original messages stay in
                    // the one-on-one dialogue.
                    messageG.BinId = groupId;
                    // False, as for history, so each added message does not trigger a full
                    // property refresh. NotifyAllPropertiesChanged runs once below.
                    newConvo.AddMessage(messageG, false);
                    m_ConversationStorageContext.AddMessage(messageG);
                }
            }

            // Resolve stateful conversation options
            newConvo.NotifyAllPropertiesChanged();
            // The group's visibility follows the block state of the one-on-one contact.
            newConvo.SetShowConversation(!convoContact.IsBlocked);
            OnConversationShowStatusChanged(newConvo);

            // Raise upgrade event so listening conversation detail pages can switch gracefully
            OnUpgradeToGroupConvo(convoId, groupId);

            // The old chat is marked read so it no longer adds to UnreadConversations.
            if (oldConvo.IsUnread)
            {
                oldConvo.MarkAsRead();
                OnConversationChanged(oldConvo);
            }
        }
    }
}
