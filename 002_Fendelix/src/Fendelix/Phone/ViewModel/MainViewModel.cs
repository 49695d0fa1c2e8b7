/*
 * Acts as the phone app's top-level view model, owning the contact, conversation, cache and
 * profile-picture helpers built over one CoreSharp instance and exposing them to pages. Incoming
 * messages from the core are filtered for blocked senders and repeated notifications, then passed
 * to OnNewMessage subscribers, and the start tile is refreshed. At most one conversation message
 * view model is kept at a time; PreloadConvo fills it on a background thread and signals
 * ConvoReadyEvent, which WaitForConvoLoad blocks on. Outside design mode the constructor also
 * restores saved settings, starts push handling and hooks the core's authorize, teardown and
 * clear-all events. A periodic roster refresh runs between authorization and teardown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows;
using System.IO.IsolatedStorage;
using System.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using System.ComponentModel;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Stanzas;
using Fendelix.Phone.Platform;
using Microsoft.Phone.Shell;
using Fendelix.Phone.Pages;

namespace Fendelix.Phone.ViewModel
{
    public class MainViewModel : ViewModelExtensions
    {
        /// <summary>
        /// Timer period in milliseconds: 5 * 60 * 1000 = 300000.
        /// </summary>
        private const long ROSTER_REQUEST_PERIOD = 5 * 60 * 1000; // 5 minutes

        public bool IsDeveloperMode = false;

        private Core.CoreSharp m_Core;
        private ContactsManagerViewModel m_ContactsManagerViewModel;
        private ConvoManagerViewModel m_ConvoManagerViewModel;
        private CacheManager m_CacheManager;
        private ProfilePicManager m_ProfilePicManager;
        private Timer m_RosterTimer;

        /// <summary>
        /// Together with m_LastQosNotifications, this remembers which conversations have already
        /// produced a notification for the most recent QoS id.
        /// </summary>
        private string m_LastQosId;
        private Dictionary<string, bool> m_LastQosNotifications;

        /// <summary>
        /// The single cached conversation view model and its id; GetConvoMessagesVM replaces both
        /// when a different conversation is asked for.
        /// </summary>
        private ConvoMessagesViewModel m_CurrentConvoMessagesVM;
        private string m_CurrentId;

        public WebTaskManager WebTasks { get { return m_Core.WebTasks; } }
        public Wp7PushReceiver PushReceiver { get; private set; }
        public string LastPreloadedConvo { get; private set; }


        #region Tile Methods + Variables
        
        public void UpdateTile(bool hasUnreadMessage)
        {
            // On Windows Phone the first entry of ActiveTiles is always the application's primary
            // tile, so it is the one updated here.
            var tile = ShellTile.ActiveTiles.FirstOrDefault();
            if (tile != null)
            {
                // Count = 0 clears any number badge; only the background image signals unread
                // messages.
                StandardTileData tileData = new StandardTileData { Title = "Fendelix Messenger", BackgroundImage = new Uri(hasUnreadMessage ? "/images/new_message_tile.png" : "/images/fendelix_tile.png", UriKind.Relative), Count = 0 };
                tile.Update(tileData);
            }
        }

        public void UpdateTile()
        {
            UpdateTile(m_Core.Conversations.UnreadConversations > 0);
        }
        #endregion


        #region ConversationPreloading
        
        /// <summary>
        /// Cleans up and drops the cached conversation view model, so the next GetConvoMessagesVM
        /// call builds a new one. ConvoReadyEvent is not reset here.
        /// </summary>
        public void ClearCVVM()
        {
            if (m_CurrentConvoMessagesVM != null)
                m_CurrentConvoMessagesVM.Cleanup();
            m_CurrentConvoMessagesVM = null;
            m_CurrentId = null;
        }

        /// <summary>
        /// Returns the conversation view model at once; if it is not yet loaded, the message list
        /// is read on a new thread and applied on the UI thread afterwards.
        /// </summary>
        public ConvoMessagesViewModel PreloadConvo(String id)
        {
            LastPreloadedConvo = id;
            ConvoMessagesViewModel cmvm = GetConvoMessagesVM(id);
            if (!cmvm.IsLoaded)
            {
                ThreadStart convoLoader = new ThreadStart(() =>
                {
                    List<MessageFacade> dialogue = cmvm.LoadMessageList();
                    // The event is set as soon as the list is read, before the UI thread applies
                    // it, so waiters are released without waiting for the UI to run.
                    ConvoReadyEvent.Set();
                    DispatcherHelper.UIDispatcher.BeginInvoke(() => cmvm.LoadAllMessagesFromList(dialogue));
                });
                new Thread(convoLoader).Start();
            }
            else
            {
                // Already loaded, so signal right away and let any WaitForConvoLoad call return.
                ConvoReadyEvent.Set();
            }
            return cmvm;
        }

        /// <summary>
        /// Manual reset: it stays signalled until GetConvoMessagesVM switches to a different
        /// conversation and resets it.
        /// </summary>
        public ManualResetEvent ConvoReadyEvent = new ManualResetEvent(false);
        #endregion




        #region Constructor/Destructor
        /// <summary>
        /// Starts as an empty delegate, so the message handler can invoke it without a null check
        /// when nobody has subscribed to OnNewMessage.
        /// </summary>
        private NewMessage msgReceived = delegate { };
       
        public MainViewModel(CoreSharp core)
        {
            m_Core = core;
            // The cache is set up before ProfilePicManager is constructed, and the contacts view
            // model before the conversation manager view model, which takes it as an argument.
            m_CacheManager = new CacheManager(m_Core.Logger);
            m_CacheManager.Setup(m_Core.Conversations);
            
            m_ProfilePicManager = new ProfilePicManager(m_Core.Contacts, m_CacheManager, core.WebTasks, m_Core.Conversations);
            m_ContactsManagerViewModel = new ContactsManagerViewModel(core.Contacts);
            m_ConvoManagerViewModel = new ConvoManagerViewModel(core.Contacts, core.Conversations, m_ContactsManagerViewModel);


            // Example: two messages in conversation X under QoS id "A" notify once, then "B" for X
            // notifies again because a new id starts a fresh dictionary. A null QoS id always
            // notifies.
            m_Core.Conversations.OnMessageReceived += delegate(string qosid, Core.Datatypes.Conversation convo, Core.Datatypes.Message message, bool senderBlocked)
                                                      {
                                                          if (!senderBlocked)
                                                          {
                                                              bool notify = true;
                                                              if (qosid != null)
                                                              {
                                                                  if (!qosid.Equals(m_LastQosId))
                                                                  {
                                                                      m_LastQosId = qosid;
                                                                      m_LastQosNotifications = new Dictionary<string, bool>();
                                                                  }

                                                                  if (m_LastQosNotifications.ContainsKey(convo.Identifier))
                                                                      notify = false;
                                                                  else
                                                                      m_LastQosNotifications[convo.Identifier] = true;
                                                              }
                                                              msgReceived(message, notify);
                                                              UpdateTile();
                                                          }
                                                      };

            m_Core.Account.Profile.PropertyChanged += AccountPropertyChanged;

            // In design mode storage, push and network setup are skipped, leaving PushReceiver
            // null.
            if (!IsInDesignMode)
            {
                // load bubble color setting
                string savedTitle = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Application_BubbleColor) as string;
                BubbleColor bubbleColor = null;
                // The saved setting holds the colour's title; if it is missing or matches no
                // available colour, the current colour stays as it is.
                foreach (BubbleColor color in BubbleColor.AvailableColors)
                    if (color.Title.Equals(savedTitle))
                    {
                        bubbleColor = color;
                        break;
                    }
                if (bubbleColor != null)
                    BubbleColor.CurrentColor = bubbleColor;





                PushReceiver = new Wp7PushReceiver();
                PushReceiver.Setup(m_Core.Network, m_Core.Logger);
                PushReceiver.Start();

                m_Core.Network.OnServerTimeReceived += SaveServerTime;
                // A saved offset is applied only while the clock is not yet synchronized, so it
                // never overrides a live value.
                if (!ServerTime.IsSynchronized)
                    LoadServerTime();

                // Covers a core that was already authorized before this handler is subscribed
                // below.
                if (m_Core.IsAuthorized)
                    OnAuthorized();

                m_Core.OnClearAll += () =>
                                        {
                                            UpdateTile(false);
                                            m_ResetHandlers();
                                        };
                m_Core.OnAuthorized += OnAuthorized;
                m_Core.OnTorndown += OnTorndown;
            }

        }
        private void LoadServerTime()
        {
            object savedOffset = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Network_ServerTime);
            // The type check skips a stored value that is not a long.
            if (savedOffset != null && savedOffset is long)
                ServerTime.SetOffset((long)savedOffset);
        }

        /// <summary>
        /// Runs on each server-time event from the network and persists the offset only once
        /// synchronization has happened.
        /// </summary>
        private void SaveServerTime()
        {

            if (ServerTime.IsSynchronized)
                FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Network_ServerTime, ServerTime.Offset);
        }


        #endregion

        #region Core ViewModel Accessors

        public CacheManager CacheManager { get { return m_CacheManager; } }
        public ProfilePicManager ProfilePicManager { get { return m_ProfilePicManager; } }

        public ContactsManagerViewModel ContactsManagerVM { get { return m_ContactsManagerViewModel; } }
        public ConvoManagerViewModel ConvoManagerVM { get { return m_ConvoManagerViewModel; } }
        /// <summary>
        /// Returns the cached view model when its identifier equals id; otherwise cleans up the old
        /// one, resets ConvoReadyEvent and opens the conversation anew.
        /// </summary>
        public ConvoMessagesViewModel GetConvoMessagesVM(String id)
        {
            if (m_CurrentConvoMessagesVM != null && !m_CurrentConvoMessagesVM.ConvoVM.Identifier.Equals(id))
            {
                m_CurrentConvoMessagesVM.Cleanup();
                m_CurrentConvoMessagesVM = null;
                m_CurrentId = null;
                ConvoReadyEvent.Reset();
            }

            if (m_CurrentConvoMessagesVM == null)
            {
                m_CurrentId = id;
                m_CurrentConvoMessagesVM = new ConvoMessagesViewModel(m_Core.Conversations.OpenConversation(id), m_CacheManager, m_Core.Conversations, m_Core.Contacts, m_ConvoManagerViewModel);
            }
            return m_CurrentConvoMessagesVM;
        }

        /// <summary>
        /// Blocks the calling thread only when id is the current conversation and it is not yet
        /// loaded.
        /// </summary>
        public void WaitForConvoLoad(String id)
        {
            if (m_CurrentId != null && m_CurrentId.Equals(id) && !m_CurrentConvoMessagesVM.IsLoaded)
            {
                // Starts a load if this id was not the last one preloaded.
                if (!id.Equals(LastPreloadedConvo))
                    PreloadConvo(id);
                int retries = 0;
                // Each wait lasts 5 seconds: timeouts one and two each trigger another
                // PreloadConvo, the third returns, so the call blocks at most about 15 seconds.
                while (!ConvoReadyEvent.WaitOne(5 * 1000))
                {
                    if (retries++ >= 2)
                        return;
                    PreloadConvo(id);
                }
            }
        }
        public ServerConfig ServerConfig { get { return m_Core.Server; } }
        public Core.CoreSharp Core
        {
            get { return m_Core; }
        }

        #endregion

        #region Self Profile Pic methods


        #region Default Image
        private static  BitmapImage DefaultDisplayPic = new BitmapImage(new Uri("/ContactDefault/orig.jpg", UriKind.Relative));
        #endregion

        /// <summary>
        /// Bitmaps drawn in the current bubble colour, by name. BubbleColor empties it whenever
        /// the colour changes.
        /// </summary>
        public static readonly Dictionary<string, WriteableBitmap> InMemoryBitmapCache = new Dictionary<string, WriteableBitmap>();

        public void MyProfilePicUpdated()
        {
            SafelyRaisePropertyChanged("IsDisplayPicSet");
            SafelyRaisePropertyChanged("DisplayPic");
            SafelyRaisePropertyChanged("DisplayPicExists");
        }
        #endregion

        #region Your Contact Methods

        #region Contact Info Accessors
        /// <summary>
        /// Visible when the profile has no photo URL (null or empty), collapsed when one exists.
        /// </summary>
        public Visibility DisplayPicExists
        {
            get
            {
                string photoUrl = m_Core.Account.Profile.PhotoUrl;
                return string.IsNullOrEmpty(photoUrl) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Falls back to the bundled default image when no photo URL is set.
        /// </summary>
        public BitmapImage DisplayPic
        {
            get
            {
                string photoUrl = m_Core.Account.Profile.PhotoUrl;
                if (string.IsNullOrEmpty(photoUrl))
                    return DefaultDisplayPic;
                else
                    return ProfilePicManager.GetSelfProfilePic(photoUrl);
            }
        }

        public bool IsDisplayPicSet
        {
            get
            {
                // An empty URL counts as set here, while DisplayPic and DisplayPicExists treat it
                // as unset.
                return (m_Core.Account.Profile.PhotoUrl != null);
            }
        }

        public string DisplayPicOrigUrl
        {
            get
            {
                string url = m_Core.Account.Profile.PhotoUrl;
                if (url == null)
                    return null;
                // For example, a URL ".../pic" gives ".../pic/orig.jpg".
                return  url + "/orig.jpg";
            }  
        }
        public String DisplayName
        {
            get
            {
                return m_Core.Account.Profile.DisplayName;
            }
        }

        public String Username
        {
            get
            {
                return m_Core.Account.Profile.Username;
            }
        }

        public int UnreadConversations
        {
            get
            {
                return m_Core.Conversations.UnreadConversations;
            }
        }
        #endregion

        #region Commands
        public RelayCommand<Jid> ShowProfile { get; private set; }
        #endregion

        #endregion
        #region Group-Related Methods

        /// <summary>
        /// A null identifier yields a GroupViewModel with a null group.
        /// </summary>
        public GroupViewModel GetGroupVM(String identifier)
        {
            Contact group = null;
            if (identifier != null)
                group = m_Core.Contacts.GetGroup(identifier, true);

            return new GroupViewModel(group, m_Core.Groups, m_Core.Contacts, m_Core.Conversations);
        }
        #endregion



        #region ImageVM
        public ImageViewModel GetImageViewModel()
        {
            return new ImageViewModel(m_CacheManager);
        }
        #endregion

        #region Communications
        /// <summary>
        ///  Sends a stanza through the server connection. Non-blocking, thread safe.
        /// </summary>
        public void SendStanza(OutgoingXmppStanza stanza)
        {
            m_Core.Network.SendStanza(stanza);
        }
        #endregion
        #region Event Handlers

        #region General Property Changes
        /// <summary>
        /// Forwards profile changes as this view model's own property changes; a PhotoUrl change
        /// raises the same three names as MyProfilePicUpdated.
        /// </summary>
        private void AccountPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Username":
                    SafelyRaisePropertyChanged("Username");
                    break;
                case "DisplayName":
                    SafelyRaisePropertyChanged("DisplayName");
                    break;
                case "PhotoUrl":
                    SafelyRaisePropertyChanged("IsDisplayPicSet");
                    SafelyRaisePropertyChanged("DisplayPic");
                    SafelyRaisePropertyChanged("DisplayPicExists");
                    break;
            }
        }

        #endregion

        #endregion


        #region Roster Updating
        public void RequestRosterUpdate()
        {
            m_Core.Contacts.RequestContactUpdates();
        }
        #endregion

        /// <summary>
        /// Disables push notifications and tears down the cache; the cache is not set up again
        /// here.
        /// </summary>
        public void Reset()
        {
            PushReceiver.Disable();
            m_CacheManager.Teardown();
        }

        #region Logging
        public Wp7Logger GetLogger()
        {
            // Throws InvalidCastException if the core's logger is not a Wp7Logger.
            return (Wp7Logger)m_Core.Logger;
        }
        #endregion


        #region Listener
        #region On Message Received
        public delegate void NewMessage(Message msg, bool notify);
        public event NewMessage OnNewMessage
        {
            add
            {
                msgReceived += value;    
            }
            remove
            {
                msgReceived -= value;
            }
        }

        #endregion

        #region OnAuth


        /// <summary>
        /// The roster timer first fires after one period, then every period; UpdateTile reflects
        /// the unread count known at authorization.
        /// </summary>
        private void OnAuthorized()
        {
            m_RosterTimer = new Timer((state) => ForceRosterRequest(), null, ROSTER_REQUEST_PERIOD, ROSTER_REQUEST_PERIOD);

            PushReceiver.Authorize();
            UpdateTile();
        }

        private void ForceRosterRequest()
        {
            m_Core.Contacts.RequestContactUpdates();
        }

        private void OnTorndown()
        {
            // Change(-1, -1) passes Timeout.Infinite for both times, stopping further roster
            // requests without disposing the timer.
            if (m_RosterTimer != null) m_RosterTimer.Change(-1, -1);
        }
        #endregion

        #endregion

        #region Add Contacts
        public void FindContact(string username, AsyncCallback onResult)
        {
            // CheckBeginInvokeOnUI runs the callback directly when already on the UI thread and
            // otherwise queues it there, so onResult always runs on the UI thread.
            m_Core.Contacts.FindContact(username, (result) =>DispatcherHelper.CheckBeginInvokeOnUI(() => onResult(result)));
        }
        #endregion

        #region Analytics
        internal void RequestQoS()
        {
            m_Core.Conversations.RequestQos();
        }
        #endregion

        public void ClearProfilePicture()
        {
            // Deletes the stored self picture, then asks the account for updates.
            m_ProfilePicManager.DeleteSelfProfilePic();
            m_Core.Account.RequestUpdates();
        }


        /// <summary>
        /// Handlers added here run from the core's clear-all event, after the tile is reset to its
        /// default image.
        /// </summary>
        public event System.Action OnReset
        {
            add
            {
                m_ResetHandlers += value;
            }
            remove
            {
                m_ResetHandlers -= value;
            }
        }
        /// <summary>
        /// Empty default so m_ResetHandlers() in the clear-all handler is safe with no OnReset subscribers.
        /// </summary>
        private System.Action m_ResetHandlers = () => { };
    }
}
