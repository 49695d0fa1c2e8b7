/*
 * Moves data from binary files under core\ and from Messages.sdf and Contacts.sdf into contact and
 * conversation storage contexts, hands the loaded contexts to the core, and also wraps the
 * application's isolated-storage settings. LoadFromStorage drives one pass: it converts the core\
 * files if a credentials file is read, clears everything when conversion throws or no credentials
 * are stored, then loads each context, imports and deletes any matching .sdf database, and updates
 * m_Core's contact and conversation lists. Setup must supply the file system and Bind must supply
 * the core before LoadFromStorage or ClearAll run. Instance methods share m_StorageLock, while the
 * static settings helpers share SettingLock. StorageCompleteEvent is set only when a load pass
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Data.Linq;
using System.IO.IsolatedStorage;
using System.Linq;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;
using Fendelix.Phone.Core.Helpers;
using MessageExtensions = Fendelix.Phone.Core.Datatypes.MessageExtensions;

namespace Fendelix.Phone.Core.Storage
{
    public class FileSystemStorage
    {
        /// <summary>
        /// Root handed to IFileSystem.ClearDirectory by ClearAll, so everything that abstraction
        /// stores under it is wiped on a clear.
        /// </summary>
        public const string BASE_DIRECTORY = "\\";
        /// <summary>
        /// LINQ to SQL connection strings for database files in the application's isolated store.
        /// LoadFromStorage imports the message and contact ones into storage contexts and then
        /// deletes them.
        /// </summary>
        public const string MESSAGE_SQL = "Data Source=isostore:/Messages.sdf";
        public const string CONTACT_SQL = "Data Source=isostore:/Contacts.sdf";
        public const string EMAILS_SQL = "Data Source=isostore:/Emails.sdf";
        public const string PHONE_NUMBERS_SQL = "Data Source=isostore:/PhoneNumbers.sdf";
        public const string PROFILE_PIC_GROUP_HASH_SQL = "Data Source=isostore:/ProfilePicGroupHash.sdf";
        /// <summary>
        /// File name given to the DictionaryStorageContext created by
        /// GetProfilePicGroupHashStorageContext. The .sdf above holds the same kind of map and is
        /// written only during conversion.
        /// </summary>
        public const string PROFILE_PIC_GROUP_HASH_FILEPATH = "GroupProfilePicHash.fendelix";
        
        /// <summary>
        /// Relative paths of the binary files read during conversion. Each is read through
        /// IFileSystem.ReadFromFile with a callback that parses the stream.
        /// </summary>
        private const string CREDENTIALS_FILE_PATH = "core\\credentials.bin";
        private const string CONVERSATION_LIST_FILE_PATH = "core\\convos.bin";
        /// <summary>
        /// LoadConversation appends the conversation identifier straight to this prefix, so the
        /// trailing separator is required.
        /// </summary>
        private const string CONVERSATION_DIRECTORY_PATH = "core\\convos\\";
        private const string CONTACTS_FILE_PATH = "core\\contacts.bin";
        private const string ACCOUNT_INFO_FILE_PATH = "core\\accountinfo.bin";

        private CoreSharp m_Core;
        private IFileSystem m_FileSystem;
        private MessageDataContext m_MessageDC;
        private ContactDataContext m_ContactDC;
        private ContactStorageContext m_ContactContext;
        private ConversationStorageContext m_ConvoContext;
        /// <summary>
        /// Guards the instance load, clear and conversion paths. A C# lock is reentrant on one
        /// thread, so LoadFromStorage can call LoadNodoStorage and the Load* readers, which take it
        /// again, without deadlocking.
        /// </summary>
        private Object m_StorageLock = new Object();

        /// <summary>
        /// Static, so every instance reads and writes the same application settings store,
        /// serialized by the static SettingLock.
        /// </summary>
        private static System.IO.IsolatedStorage.IsolatedStorageSettings m_Settings = System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings;
        private static System.Object SettingLock = new System.Object();

        /// <summary>
        /// Each member's ToString() name is the settings key. Renaming a member changes its key,
        /// and a value stored under the old name is no longer found.
        /// </summary>
        public enum Setting
        {
            /// <summary>
            /// ClearSettings skips this key, so it is the only setting that survives ClearAll.
            /// </summary>
            Application_EulaAccepted,
            Application_BubbleColor,
            Application_VibrateDisabled,
            Application_SoundDisabled,
            Network_ServerTitle,
            Network_ServerTime,
            Network_PushToken,
            Credentials_Jid,
            Credentials_Password,
            Profile_Username,
            Profile_Email,
            Profile_FirstName,
            Profile_LastName,
            Profile_EmailConfirmed,
            Profile_PhotoUrl,
            Profile_PushPreview,
            Contact_LastUpdateTime,
            ConvoScreen_Position,
            ConvoScreen_IsEmpty,
            ChatScreen_EnterKeySend,
            AddressBook_UserPhoneNumber,
            AddressBook_OptIn,
            AddressBook_LastUpdateTime
        }

        public FileSystemStorage()
        {
        }

        /// <summary>
        /// Must run before LoadFromStorage or ClearAll, since both use m_FileSystem without a null
        /// check.
        /// </summary>
        public void Setup(IFileSystem fileSystem)
        {
            m_FileSystem = fileSystem;
        }

        /// <summary>
        /// LoadFromStorage reads m_Core.Contacts and m_Core.Conversations, so Bind has to come
        /// first. The handlers subscribed here persist credentials on authorization and clear
        /// storage on a core-wide clear.
        /// </summary>
        public void Bind(CoreSharp core)
        {
            m_Core = core;
            m_Core.OnAuthorized += new Action(OnAuthorized);
            m_Core.OnClearAll += new Action(OnClearAll);
        }

        /// <summary>
        /// Removal works with fresh delegate instances because delegates compare equal when target
        /// and method match. Calling this before Bind throws, since m_Core is still null.
        /// </summary>
        public void Teardown()
        {
            m_Core.OnAuthorized -= new Action(OnAuthorized);
            m_Core.OnClearAll -= new Action(OnClearAll);
        }

        /// <summary>
        /// Returns null both for a key that was never saved and when any exception is thrown, so
        /// callers cannot tell the two apart. Callers cast the result with "as", which also yields
        /// null for a value of another type.
        /// </summary>
        public static Object LoadSetting(Setting setting)
        {
            try
            {
                lock(SettingLock) {
                    if (!m_Settings.Contains( setting.ToString() )) {
                        return null;
                    }
                    return m_Settings[setting.ToString()];
                }
            } catch (Exception e) {
            }
            return null;
        }

        /// <summary>
        /// The indexer adds the key or replaces its value. The result is false only when that
        /// assignment throws.
        /// </summary>
        public static bool SaveSetting(Setting setting, Object value)
        {
            try {
                lock(SettingLock) {
                    m_Settings[setting.ToString()] = value;
                }
                return true;
            } catch(Exception e) {
                return false;
            }
        }

        /// <summary>
        /// FormatHelper.GetValues supplies every Setting member. Each key is removed except the
        /// EULA flag. Removing a key that is absent is not treated as an error here, and any
        /// exception makes the method return false.
        /// </summary>
        public static bool ClearSettings() {
            try {
                lock(SettingLock) {
                    Setting[] settings = FormatHelper.GetValues<Setting>();
                    foreach (Setting setting in settings) {
                        if (setting != Setting.Application_EulaAccepted) {
                            m_Settings.Remove(setting.ToString());
                        }
                    }
                }
                return true;
            } catch(Exception e) {
                return false;
            }
        }

        /// <summary>
        /// Order matters: settings and files go first, then the message database. Finally the
        /// in-memory contexts are emptied, so a later save from them cannot write cleared data
        /// back.
        /// </summary>
        public void ClearAll()
        {
            lock(m_StorageLock) {
                ClearSettings();
                m_FileSystem.ClearDirectory(BASE_DIRECTORY);

                // A context is created only to reach the database file. The field is then nulled
                // so the next LoadFromStorage checks for Messages.sdf again instead of reusing a
                // deleted database.
                if (m_MessageDC == null) {
                    m_MessageDC = new MessageDataContext(MESSAGE_SQL);
                }
                if (m_MessageDC.DatabaseExists()) {
                    m_MessageDC.DeleteDatabase();
                }
                m_MessageDC = null;

                // The contact and conversation stores are emptied in memory too, so nothing of them
                // is saved again (the teardown's save, or the next change).
                if (m_ContactContext != null) {
                    m_ContactContext.Clear();
                    m_ContactContext.ClearAll();
                }
                if (m_ConvoContext != null) {
                    m_ConvoContext.ClearAll();
                }
            }
        }

        /// <summary>
        /// Null until the first LoadFromStorage. Each call replaces it with a new unset event, so a
        /// waiter must read the property after the load has started to wait on the current pass.
        /// </summary>
        public ManualResetEvent StorageCompleteEvent { get; private set; }
        /// <summary>
        /// Holds m_StorageLock for the whole pass. Conversion runs first so the credentials it
        /// stores as settings are visible to the LoadCredentials check, which then decides whether
        /// everything is cleared before the contexts load.
        /// </summary>
        public void LoadFromStorage()
        {
            lock (m_StorageLock) {
                StorageCompleteEvent = new ManualResetEvent(false);
                try {
                    // Any exception from conversion is swallowed here and turned into a full
                    // ClearAll, so a half-converted state is not kept.
                    LoadNodoStorage();
                } catch (Exception E) {
                    // We're trying to convert but something failed, clear everything
                    // and stop trying to load legacy storage
                    ClearAll();
                }

                // If we don't have any credentials, we're going to require
                // a new login to actually start converting things. So we clear all
                // data to prepare Fendelix.Phone.Core for the change
                if (LoadCredentials() == null) {
                    ClearAll();
                }

                var loadContactsTimer = Timing.BeginMeasure("Loading Contacts");
                if (m_ContactContext == null) {
                    // LoadNodoStorage may already have created and filled this context during
                    // conversion. In that case the same instance is loaded again here rather than
                    // replaced.
                    m_ContactContext = new ContactStorageContext(m_FileSystem);
                }
                m_ContactContext.Load();
                m_ContactContext.StartStorageThread();

                if (m_ContactDC == null)
                {
                    // The file check comes first, so no contact data context is constructed when
                    // there is nothing to import.
                    if (m_FileSystem.FileExists("Contacts.sdf"))
                    {
                        m_ContactDC = OpenDatabaseIfExists<ContactDataContext>(CONTACT_SQL);
                    }
                    if (m_ContactDC != null)
                    {
                        // The query is deferred and only runs against the database when AddAll
                        // enumerates it.
                        var contacts = from Contact c in m_ContactDC.Contacts
                                       select c;

                        // Adds every row, forces a save, empties the context and loads it again,
                        // so the in-memory contacts come from what was just written.
                        m_ContactContext.AddAll(contacts);
                        m_ContactContext.ForceSave(true);
                        m_ContactContext.ClearAll();
                        m_ContactContext.Load();

                        // Deleted only after the forced save, so the rows are not imported again
                        // on the next pass.
                        m_ContactDC.DeleteDatabase();
                        m_ContactDC = null;
                    }
                }
                Timing.EndMeasure(loadContactsTimer);

                var updateContactsTimer = Timing.BeginMeasure("Updating Contacts");
                // Runs after contacts are fully loaded, migration included, and before
                // conversations are touched.
                m_Core.Contacts.UpdateContacts(m_ContactContext);
                Timing.EndMeasure(updateContactsTimer);

                var loadConvosTimer = Timing.BeginMeasure("Loading Conversations");
                if (m_ConvoContext == null) {
                    m_ConvoContext = new ConversationStorageContext(m_FileSystem);
                }
                m_ConvoContext.Load();
                m_ConvoContext.StartStorageThread();

                if (m_MessageDC == null)
                {
                    if (m_FileSystem.FileExists("Messages.sdf"))
                    {
                        m_MessageDC = OpenDatabaseIfExists<MessageDataContext>(MESSAGE_SQL);
                    }
                    if (m_MessageDC != null)
                    {
                        // Conversations are added before their messages. Messages are ordered by
                        // ascending Timestamp, so the oldest is added first.
                        var convos = from Conversation c in m_MessageDC.Conversations
                                     select c;
                        m_ConvoContext.AddAllConversations(convos);

                        var messages = from Message m in m_MessageDC.SavedMessages
                                       orderby m.Timestamp
                                       select m;
                        m_ConvoContext.AddAllMessages(messages);

                        // Same save, clear and reload round trip as for contacts, followed by
                        // deletion of the message database.
                        m_ConvoContext.ForceSave(true);
                        m_ConvoContext.ClearAll();
                        m_ConvoContext.Load();

                        m_MessageDC.DeleteDatabase();
                        m_MessageDC = null;
                    }
                }
                Timing.EndMeasure(loadConvosTimer);

                var updateConvosTimer = Timing.BeginMeasure("Updating Conversations");
                // Hands the loaded conversation context to the core's conversation list.
                m_Core.Conversations.AddUpdateConversations(m_ConvoContext);
                Timing.EndMeasure(updateConvosTimer);

                // Reached only when every step above returns normally. An exception after the
                // conversion step leaves the event unset and propagates to the caller.
                StorageCompleteEvent.Set();
            }
        }

        /// <summary>
        /// Fields read from the account file. As a struct it defaults to null strings and false,
        /// and LoadAccount returns those defaults when its read callback does not run.
        /// </summary>
        private struct AccountInfo
        {
            public string username;
            public string email;
            public string firstname;
            public string lastname;
            public bool emailConfirmed;
            public string photourl;
        }
        /// <summary>
        /// Runs only when the binary credentials file is read. It converts credentials,
        /// conversations, contacts, account fields and the group picture map into settings and
        /// storage contexts. Exceptions are not caught here; LoadFromStorage catches them and
        /// clears everything.
        /// </summary>
        private void LoadNodoStorage() {
            lock (m_StorageLock) {
                // Credentials are stored as settings now, so we can convert on them
                Credentials storedCreds = LoadLegacyCredentials();
                if (storedCreds != null) {
                    // We have credentials, so we're going to start converting the data

                    // We don't necessarily need to tear down legacy files
                    // but we will as a form of a low-level efficiency
                    m_FileSystem.DeleteFile(CREDENTIALS_FILE_PATH);

                    // Convert Credentials to Settings format
                    SaveSetting(Setting.Credentials_Jid, storedCreds.Jid.ToString());
                    // The password is stored through FormatHelper.Sha1Hash, and LoadCredentials
                    // later returns that stored value as the Credentials password.
                    SaveSetting(Setting.Credentials_Password, FormatHelper.Sha1Hash( storedCreds.Password ));

                    // Convert Conversations Storage Format
                    List<String> openConversations = new List<string>();
                    // Stays empty when the list file is not read, and then no conversations are
                    // converted.
                    LoadConversationList(openConversations);

                    var allConvos = new List<Conversation>();
                    var allMessages = new List<Message>();
                    foreach (String identifier in openConversations) {
                        // Every message read is appended to the shared allMessages list in file
                        // order. A null result means the conversation file was not read, and it is
                        // skipped.
                        Conversation convo = LoadConversation(identifier, allMessages);
                        if (convo != null) {
                            allConvos.Add(convo);
                        }
                    }

                    // New contexts replace any existing ones here. LoadFromStorage later reuses
                    // these instances because the fields are no longer null.
                    m_ConvoContext = new ConversationStorageContext(m_FileSystem);
                    m_ConvoContext.Load();
                    m_ConvoContext.StartStorageThread();

                    m_ConvoContext.AddAllConversations(allConvos);
                    m_ConvoContext.AddAllMessages(allMessages);

                    // Convert Contacts Storage Format
                    List<Contact> allContacts = new List<Contact>();
                    LoadContacts(allContacts);

                    m_ContactContext = new ContactStorageContext(m_FileSystem);
                    m_ContactContext.Load();
                    m_ContactContext.StartStorageThread();

                    m_ContactContext.AddAll(allContacts);

                    // If the account file is not read, null names and false are written as
                    // settings.
                    AccountInfo info = LoadAccount();
                    SaveSetting(Setting.Profile_Username, info.username);
                    SaveSetting(Setting.Profile_Email, info.email);
                    SaveSetting(Setting.Profile_FirstName, info.firstname);
                    SaveSetting(Setting.Profile_LastName, info.lastname);
                    SaveSetting(Setting.Profile_EmailConfirmed, info.emailConfirmed);
                    SaveSetting(Setting.Profile_PhotoUrl, info.photourl);

                    // Read from a file in isolated storage. The result is null when that file is
                    // missing or cannot be parsed.
                    var groupPicHash = LoadDictionary("GroupPicHash");

                    var convertedGroupPicHash = new Dictionary<string, long>();
                    // Opens the group picture hash database, creating it if it is absent.
                    var dict = GetProfilePicGroupHashDataContext();
                    if (groupPicHash != null) {
                        foreach (var pair in groupPicHash) {
                            try {
                                // Each value is parsed to a long. A null, non-numeric or
                                // out-of-range value, or a duplicate key, throws and drops only
                                // that entry: {"a":"42","b":null} becomes {"a":42}.
                                convertedGroupPicHash.Add(pair.Key, Int64.Parse(pair.Value));
                            } catch {
                                // When old clients received an empty hash, their
                                // dictionary contained a null value. That results in
                                // a fatal conversion error in PCL
                                continue;
                            }
                        }
                    }

                    // Set runs even when no map was read, passing an empty dictionary. The context
                    // is disposed straight after.
                    dict.Set(convertedGroupPicHash);
                    dict.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns null unless the read callback runs. The file holds one section with the jid
        /// string followed by the password string.
        /// </summary>
        private Credentials LoadLegacyCredentials()
        {
            lock (m_StorageLock) {
                Credentials cred = null;
                m_FileSystem.ReadFromFile(CREDENTIALS_FILE_PATH, delegate(Stream stream)
                {
                    BinarySerializer reader = new BinarySerializer(stream);
                    reader.ReadStartSection();
                    String jid = reader.ReadString();
                    String password = reader.ReadString();
                    cred = new Credentials(password, Jid.FromString(jid));
                    reader.ReadEndSection();
                });

                return cred;
            }
        }

        /// <summary>
        /// The file is an int count followed by that many identifier strings, with no section
        /// markers.
        /// </summary>
        private void LoadConversationList(List<String> openConversations)
        {
            lock (m_StorageLock) {
                m_FileSystem.ReadFromFile(CONVERSATION_LIST_FILE_PATH, delegate(Stream inStream)
                {
                    int count = 0;
                    BinarySerializer reader = new BinarySerializer(inStream);
                    count = reader.ReadInt();
                    for (int i = 0; i < count; i++)
                    {
                        openConversations.Add(reader.ReadString());
                    }
                });
            }
        }

        /// <summary>
        /// Reads one conversation file: a header section (identifier, creation time, unread flag,
        /// message count) followed by one section per message, each holding its attachment
        /// sections. Every message read is also appended to the caller's list. The result is null
        /// if the read callback does not run.
        /// </summary>
        private Conversation LoadConversation(String identifier, List<Message> messages)
        {
            lock (m_StorageLock) {
                Conversation convo = null;

                String ownUserJid = null;
                if (m_Core.Credentials != null)
                {
                    ownUserJid = m_Core.Credentials.Jid.Identifier;
                }

                m_FileSystem.ReadFromFile(CONVERSATION_DIRECTORY_PATH + identifier, delegate(Stream inStream)
                {
                    BinarySerializer reader = new BinarySerializer(inStream);
                    reader.ReadStartSection();
                    String identifierStr = reader.ReadString();

                    Int64 creationtime = reader.ReadLong();

                    // Built from the identifier stored inside the file, not from the identifier
                    // used to find the file.
                    convo = new Conversation(identifierStr, true);
                    convo.CreationTimestamp = creationtime;

                    bool isUnread = reader.ReadBool();

                    int messageCount = reader.ReadInt();
                    reader.ReadEndSection();
                    Message lastUserMessage = null;
                    for (int i = 0; i < messageCount; i++)
                    {
                        reader.ReadStartSection();
                        String userPart = reader.ReadString();
                        long timestamp = reader.ReadLong();
                        String state = reader.ReadString();
                        String jid = reader.ReadString();

                        bool sent = reader.ReadBool();
                        bool readReceiptRequested = reader.ReadBool();

                        List<MessageExtensions.MessageAttachment> attachments = new List<MessageExtensions.MessageAttachment>();

                        // Count of attachment sections nested inside this message's section.
                        int messageItemCount = reader.ReadInt();

                        for (int j = 0; j < messageItemCount; j++)
                        {
                            reader.ReadStartSection();
                            String typeStr = reader.ReadString();
                            // Parsed case-sensitively. An unknown type name throws out of the
                            // whole conversion, and LoadFromStorage then clears everything.
                            MessageExtensions.MessageAttachment.MessageAttachmentType type = (MessageExtensions.MessageAttachment.MessageAttachmentType)Enum.Parse(typeof(MessageExtensions.MessageAttachment.MessageAttachmentType), typeStr, false);
                            int versionNumber = reader.ReadInt();

                            switch (type)
                            {
                                case MessageExtensions.MessageAttachment.MessageAttachmentType.MessageBody:
                                    // A payload is read only for version 0. For any other version
                                    // nothing is read before ReadEndSection.
                                    if (versionNumber == 0)
                                    {
                                        string body = reader.ReadString();
                                        attachments.AddRange(MessageExtensions.MessageBody.Create(userPart, new MessageExtensions.MessageBody { Body = body }));
                                    }
                                    break;
                                case MessageExtensions.MessageAttachment.MessageAttachmentType.SystemMessage:
                                    if (versionNumber == 0)
                                    {
                                        string body = reader.ReadString();
                                        attachments.AddRange(MessageExtensions.SystemMessage.Create(userPart, new MessageExtensions.SystemMessage { Body = body }));
                                    }
                                    break;
                                case MessageExtensions.MessageAttachment.MessageAttachmentType.StatusMessage:
                                    if (versionNumber == 0)
                                    {
                                        string clientNode = reader.ReadString();
                                        string body = reader.ReadString();
                                        attachments.AddRange(MessageExtensions.StatusMessage.Create(userPart, new MessageExtensions.StatusMessage { Jid = clientNode, Body = body }));
                                    }
                                    break;
                                case MessageExtensions.MessageAttachment.MessageAttachmentType.ContentMessage:
                                    // Null for an unsupported version or a parse failure. Messages
                                    // that fail MeetsMinimumRequirements are also dropped.
                                    MessageExtensions.ContentMessage contentMessage = ReadContentMessage(reader, versionNumber);
                                    if (contentMessage != null && contentMessage.MeetsMinimumRequirements)
                                    {
                                        attachments.AddRange(MessageExtensions.ContentMessage.Create(userPart, contentMessage));
                                    }
                                    break;
                            }

                            reader.ReadEndSection();
                        }
                        reader.ReadEndSection();

                        // Unlike the attachment type, the state name is parsed ignoring case.
                        Message.MessageState messageState = (Message.MessageState)Enum.Parse(typeof(Message.MessageState), state, true);

                        // The stored long is a Windows file time. FromFileTime turns it into local
                        // time.
                        Message m = new Message(identifierStr, jid, sent, userPart, DateTime.FromFileTime(timestamp), messageState);

                        m.Attachments.AddRange(attachments);
                        m.RequestReadReceipt = readReceiptRequested;

                        convo.AddMessage(m, false);
                        messages.Add(m);
                        // Only user-generated messages count. Because messages are read in file
                        // order, this ends as the last such message in the file.
                        if (m.IsUserGenerated)
                        {
                            lastUserMessage = m;
                        }
                    }
                    // A conversation whose last user message has file time T sorts by T. One with
                    // only system messages, or none at all, sorts by its creation time.
                    if (lastUserMessage != null)
                    {
                        convo.SortingTimestamp = lastUserMessage.Timestamp.ToFileTime();
                    }
                    else
                    {
                        convo.SortingTimestamp = convo.CreationTimestamp;
                    }
                    // Assigned after all messages are added, so the stored flag is the final
                    // value.
                    convo.IsUnread = isUnread;
                });

                return convo;
            }
        }

        /// <summary>
        /// Returns null without reading anything for a non-zero version. Any exception while
        /// reading also yields null, for example a duplicate key in one of the maps or a bad
        /// priority.
        /// </summary>
        private MessageExtensions.ContentMessage ReadContentMessage(BinarySerializer reader, int versionNumber)
        {
            try
            {
                if (versionNumber != 0)
                {
                    return null;
                }
                String contentUid = reader.ReadString();
                String appId = reader.ReadString();

                // The stored format carries no version string, so "1" is assigned to every
                // converted message.
                MessageExtensions.ContentMessage contentMessage = new MessageExtensions.ContentMessage { Uid = contentUid, AppId = appId, Version = "1" };

                // Four count-prefixed lists follow: string pairs, image pairs, extra pairs, then
                // URI triples of uri, platform and priority.
                int numberOfStrings = reader.ReadInt();
                for (; numberOfStrings > 0; numberOfStrings--)
                {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    contentMessage.Strings.Add(key, value);
                }
                int numberOfImages = reader.ReadInt();
                for (; numberOfImages > 0; numberOfImages--)
                {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    contentMessage.Images.Add(key, value);
                }
                int numberOfExtras = reader.ReadInt();
                for (; numberOfExtras > 0; numberOfExtras--)
                {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    contentMessage.Extras.Add(key, value);
                }
                int numberOfUris = reader.ReadInt();
                for (; numberOfUris > 0; numberOfUris--)
                {
                    string uri = reader.ReadString();
                    UriContent uriContent = new UriContent { Uri = uri };
                    string platform = reader.ReadString();
                    // The literal text "null" stands for an absent platform or priority, and
                    // leaves the property unset.
                    if (!"null".Equals(platform)) uriContent.Platform = platform;
                    string priority = reader.ReadString();
                    if (!"null".Equals(priority))
                        uriContent.Priority = Int32.Parse(priority);
                    contentMessage.UriContents.Add(uriContent);
                }
                // For this app id, the Uid is taken from the "token" extra when one exists, and
                // the "icon" image is set to a fixed embedded string. The gallery app id below
                // gets the same treatment.
                if ("com.fendelix.ext.camera".Equals(contentMessage.AppId))
                {
                    // HACK: For some reason the old camera represented content messages differently. Make sure images are handled correctly
                    if (contentMessage.Extras.ContainsKey("token"))
                    {
                        contentMessage.Uid = contentMessage.Extras["token"];
                    }
                    contentMessage.Images["icon"] = "iVBORw0KGgoAAAANSUhEUgAAAB8AAAAfCAIAAACQzIFuAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAAAcNJREFUeNrsVU3LAVEYRSZZ2kiSjTRNzVI2kmzkD0jvwtJKmqbU1DSFUhZYKAt/Qaxl4WMpG1lMpAklycIfUJKTKa96zStzycZZ3G7P0z33+TjPvcZIJGJ4G0yGd+LL/hl284PLTSaO46LR6F9Xp9OpVqun00l/7OFw+C41ADu8/x833uqdYZhMJuNyufTVYbvdIpvJZHI/dhJqwOl08jyvWRkSahUOh+NBV2ezWaPRiMfjKJRqORwOrVZrNBopiuLxePx+fywWs1qtejTTbreHwyGiUNn3+70gCJvNRvUqF/R6vWKxiFI8zZ5IJFCia7crlQqofT5fKpUC3W63q9fruL5QKNRqNUj2OUXa7XaUxWazYS/L8ng8xmX5fF6NFDlJkuR2uxeLxXQ6JZrV5XKJNRQKmc2/WWIfDAaxmc/nROxaiVMU9YJ3xuv1Yh0MBpDN1Xg8HrvdLjY0TROx43wgEMAQ5nK59XoNC9ZsNos+w8WyLNErBqTTabCjt8lk8nbuRFEkfSMBiAfKazab/X4fgUMtaClEZbFYXsCuiuTnAqLf4zqQuoFZ02Qvl8ur1Uo3Nc6WSiXN9/37a3/ZP85+FmAAj4+r1D/rLv4AAAAASUVORK5CYII=";
                }
                if ("com.fendelix.ext.gallery".Equals(contentMessage.AppId))
                {
                    // HACK: For some reason the old album represented content messages differently. Make sure images are handled correctly
                    if (contentMessage.Extras.ContainsKey("token"))
                    {
                        contentMessage.Uid = contentMessage.Extras["token"];
                    }
                    contentMessage.Images["icon"] = "iVBORw0KGgoAAAANSUhEUgAAAB8AAAAfCAIAAACQzIFuAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAAAaJJREFUeNpidHNzY6AZYGKgJRg1fWBMZ0HmREZGxsXFMTGRbOWfP3+WLFmyfPlyfG4PDw8nw2iQG1lYgC4j4HZOTk4gGRsb++rVK+KNlpKSmj9/Pjs7u6Wl5bt3727evIkv3PEbLSIiIicnhyzy7NkzCOPz589GRkbkx6qqqurSpUtnz57t7OyMKfv06VNgEJFvupiYGIQhJCREcpohCI4ePTpjxgxeXt5NmzZRx3RgKgKmh927d0PiY/369dTMTTExMcBMUFNTQ0ZiJaDBzMwsOjoayFBXVwfaAREEppni4mJI8iXfdGBCrqioQM5renp6QEPr6+uBtUJubi754Q7MHXV1ddzc3MgRAAwfYOjLyMgAucBEefr06f3795Pj9sLCQkVFRTRBfn5+YJKHc4HOl5CQINl0e3t7R0dHgh4H+iwjI4O0kAEG90EwIL6cIcp0YEEKzMrAIomMYhKol0DIAMvof//+kWH0169fV69eTcDty8EAmMaBpR1JhTAEyMvLozkOS7j/+PHDxMSEvMC5fv06AdMvgcFoi2PUdBwAIMAAcQuMnmp+clYAAAAASUVORK5CYII=";
                }
                return contentMessage;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The ret struct is captured by the callback, so field writes inside the delegate update
        /// the value returned here.
        /// </summary>
        private AccountInfo LoadAccount()
        {
            lock (m_StorageLock) {
                AccountInfo ret = new AccountInfo();
                m_FileSystem.ReadFromFile(ACCOUNT_INFO_FILE_PATH, delegate(Stream stream)
                {
                    BinarySerializer reader = new BinarySerializer(stream);
                    reader.ReadStartSection();
                    ret.username = reader.ReadString();
                    ret.email = reader.ReadString();
                    ret.firstname = reader.ReadString();
                    ret.lastname = reader.ReadString();
                    ret.emailConfirmed = reader.ReadBool();
                    ret.photourl = reader.ReadString();
                    // An empty photo URL is stored as null rather than as an empty string.
                    if (ret.photourl.Length == 0)
                    ret.photourl = null;
                    reader.ReadEndSection();
                });

                return ret;
            }
        }

        /// <summary>
        /// Returns the stored last-update time, or 0 when any entry has a bad jid or is a non-group
        /// whose jid contains "_g@". Every field of every entry is read even when no Contact is
        /// built, so the stream stays aligned.
        /// </summary>
        private long LoadContacts(List<Contact> allContacts)
        {
            lock (m_StorageLock) {
                long lastUpdated = 0;
                m_FileSystem.ReadFromFile(CONTACTS_FILE_PATH, delegate(Stream stream)
                {
                    BinarySerializer reader = new BinarySerializer(stream);
                    // Timestamp at the head of the file, read before the contact count.
                    lastUpdated = reader.ReadLong();

                    int contactCount = reader.ReadInt();
                    for (int i = 0; i < contactCount; i++)
                    {
                        Contact contact = null;
                        reader.ReadStartSection();
                        string jidStr = reader.ReadString();
                        string bareFirstName = reader.ReadString();
                        string email = reader.ReadString();
                        string firstName = reader.ReadString();
                        string lastName = reader.ReadString();
                        bool hasEmail = reader.ReadBool();
                        bool isGroup = reader.ReadBool();

                        Jid jid = Jid.FromString(jidStr);
                        if (jid == null)
                        {
                            // This should never happen. Has happened in the past. This happens
                            // when you read in a string that's bad. Old bad strings include
                            // '@g.talk.google.com' which crashes it.
                            lastUpdated = 0;
                            System.Console.Out.WriteLine("Legacy Contact Loading Jid Error");
                        }
                        if (isGroup)
                        {
                            // Group entries carry an admin flag and a participant list. Plain
                            // contacts have neither. They are read even for a bad jid, to reach the
                            // flags below.
                            bool hasAdmins = reader.ReadBool();
                            List<string> participants = new List<string>();
                            int numParticipants = reader.ReadInt();

                            for (int j = 0; j < numParticipants; j++)
                            {
                                participants.Add(reader.ReadString());
                            }
                            // A group with an unparsable jid is skipped, but its participants have
                            // already been consumed from the stream.
                            if (jid != null)
                                contact = Contact.CreateGroup(jidStr, bareFirstName, participants, hasAdmins, null, hasEmail);
                        }
                        else if (jid != null)
                        {
                            // A plain contact is built only for a jid that parsed.
                            contact = Contact.CreateContact(jidStr, email, bareFirstName, firstName, lastName, hasEmail, false);
                        }
                        if (jidStr.Contains("_g@") && !isGroup)
                        { // Contacts with a jid that looks like a group jid
                            // Are actually not timestamped. They were saved
                            // before the timestamping fix.
                            lastUpdated = 0;
                        }

                        // These two flags close every entry, group or not, and are read even when
                        // the contact was skipped.
                        bool isBlocked = reader.ReadBool();
                        bool isStub = reader.ReadBool();

                        if (contact != null)
                        {
                            // The stub flag is only ever set to true here, so a false value leaves
                            // the Contact's own default in place.
                            if (isStub) {
                                contact.IsStub = isStub;
                            }
                            contact.IsBlocked = isBlocked;
                            allContacts.Add(contact);
                        }

                        reader.ReadEndSection();
                    }
                });
                // Assigned inside the callback. The value stays 0 when the file is not read.
                return lastUpdated;
            }
        }

        /// <summary>
        /// Returns null when the file is missing or an IsolatedStorageException is thrown. Other
        /// exceptions propagate.
        /// </summary>
        private FileStream LoadObject(string filename)
        {
            lock (m_StorageLock) {
                try {
                    var isf = IsolatedStorageFile.GetUserStoreForApplication();
                    try {
                        if (!isf.FileExists( filename )) {
                            return null;
                        }

                        // Read-only stream that allows shared read and write. The caller owns it
                        // and must close it.
                        return new IsolatedStorageFileStream(filename, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite, isf);
                    } finally {
                        if (isf != null) {
                            isf.Dispose();
                        }
                    }
                } catch(IsolatedStorageException e) {
                    return null;
                }
            }
        }

        /// <summary>
        /// The format is an int count followed by key/value string pairs. Any read failure,
        /// including a duplicate key on Add, discards the whole map and returns null. The stream is
        /// closed on both the success and the failure path.
        /// </summary>
        private Dictionary<string, string> LoadDictionary(string filename)
        {
            var stream = LoadObject(filename);
            if (stream == null) {
                return null;
            }

            try {
                var serializer = new BinarySerializer(stream);
                var dic = new Dictionary<string, string>();

                int length = serializer.ReadInt();

                for (int i = 0; i < length; i++) {
                    var key = serializer.ReadString();
                    var value = serializer.ReadString();
                    dic.Add(key, value);
                }

                stream.Close();
                return dic;
            } catch (Exception e) {
                // Should only fail on upgrades from earlier versions
                // Previously, this was accessed through sqlite
                try {
                  stream.Close();
                } catch (Exception E) {
                }
                return null;
            }
        }

        /// <summary>
        /// Passing true deletes any existing emails database first, so the caller gets a new empty
        /// one.
        /// </summary>
        public static EmailsDataContext GetEmailsDataContext(bool deleteprevious)
        {
            return OpenDatabase<EmailsDataContext>(EMAILS_SQL, deleteprevious);
        }

        public static PhoneNumbersDataContext GetPhoneNumbersDataContext(bool deleteprevious)
        {
            return OpenDatabase<PhoneNumbersDataContext>(PHONE_NUMBERS_SQL, deleteprevious);
        }

        /// <summary>
        /// Opens without deleting, creating the database only if it is missing.
        /// </summary>
        public static T OpenDatabase<T>(string connectionString) where T : DataContext
        {
            return OpenDatabase<T>(connectionString, false);
        }

        /// <summary>
        /// Deletes first if asked, creates the database when it is absent, and then returns a newly
        /// constructed context for the same connection string.
        /// </summary>
        public static T OpenDatabase<T>(string connectionString, bool deletePrevious) where T : DataContext
        {
            if (deletePrevious)
            {
                DeleteDatabase<T>(connectionString);
            }

            // T needs a public constructor that takes one string. GetConstructor returns null
            // otherwise, and the Invoke call throws.
            var dc = typeof(T).GetConstructor(new Type[] { typeof(String) }).Invoke(new object[] { connectionString }) as T;
            if (!dc.DatabaseExists())
            {
                dc.CreateDatabase();
            }

            // A second instance is built, and that one is returned rather than the one used to
            // check for and create the database.
            dc = typeof(T).GetConstructor(new Type[] { typeof(String) }).Invoke(new object[] { connectionString }) as T;

            return dc;
        }

        /// <summary>
        /// Returns null when the database file is absent. Otherwise the caller owns the returned
        /// context.
        /// </summary>
        public static T OpenDatabaseIfExists<T>(string connectionString) where T : DataContext
        {
            var dc = typeof(T).GetConstructor(new Type[] { typeof(String) }).Invoke(new object[] { connectionString }) as T;
            if (!dc.DatabaseExists())
            {
                return null;
            }

            return dc;
        }

        /// <summary>
        /// Does nothing when the database is absent.
        /// </summary>
        public static void DeleteDatabase<T>(string connectionString) where T : DataContext
        {
            var dc = typeof(T).GetConstructor(new Type[] { typeof(String) }).Invoke(new object[] { connectionString }) as T;
            if (dc.DatabaseExists())
            {
                dc.DeleteDatabase();
            }
        }

        /// <summary>
        /// Creates the database on first use and never deletes the previous one.
        /// </summary>
        public static DictionaryDataContext GetProfilePicGroupHashDataContext()
        {
            return OpenDatabase<DictionaryDataContext>(PROFILE_PIC_GROUP_HASH_SQL);
        }

        /// <summary>
        /// Returns a context that is already loaded and running its storage thread. The caller owns
        /// it.
        /// </summary>
        public static DictionaryStorageContext GetProfilePicGroupHashStorageContext(IFileSystem fileSystem)
        {
            var context = new DictionaryStorageContext(PROFILE_PIC_GROUP_HASH_FILEPATH, fileSystem);
            context.Load();
            context.StartStorageThread();
            return context;
        }

        /// <summary>
        /// Returns null unless both the jid and password settings are strings. The password is the
        /// stored value, exactly as it was saved.
        /// </summary>
        public Credentials LoadCredentials() {
            Credentials cred = null;
            String storedJid = LoadSetting(Setting.Credentials_Jid) as String;
            String storedHashedPassword = LoadSetting(Setting.Credentials_Password) as String;
            if (storedJid != null && storedHashedPassword != null) {
                cred = new Credentials(storedHashedPassword, Jid.FromString(storedJid));
            }

            return cred;
        }

        /// <summary>
        /// The password is stored exactly as m_Core.Credentials holds it, with no
        /// FormatHelper.Sha1Hash call here.
        /// </summary>
        private void SaveCredentials(Credentials cred)
        {
            SaveSetting(Setting.Credentials_Jid, cred.Jid.ToString());
            SaveSetting(Setting.Credentials_Password, cred.Password);
        }

        private void OnAuthorized()
        {
            // Now that we've authenticated, we know our credentials
            // are good
            SaveCredentials(m_Core.Credentials);
        }
        /// <summary>
        /// Unsubscribes before clearing, so no further authorization writes credentials until Bind
        /// is called again.
        /// </summary>
        private void OnClearAll()
        {
            Teardown();
            ClearAll();
        }
    }
}
