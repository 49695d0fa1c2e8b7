/*
 * Turns one conversation's stored messages into MessageFacade display objects in an observable
 * Dialogue list, and keeps that list current as messages are received or sent, contacts are
 * blocked, or the conversation becomes a group conversation. Every event from the managers is
 * matched against the current conversation identifier and handed to the UI dispatcher, because the
 * Dialogue collection and the BitmapImage objects it holds belong to the UI thread. Outgoing
 * picture and content messages are first built locally as facades and kept in m_LocalMessages.
 * SendPlatformMessage later caches their images and sends them by id. The last picture attachment
 * is held in static fields, so a new instance for the same conversation can still send it.
 */
using System;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight.Command;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;
using Fendelix.Phone.Core.Helpers;
using GalaSoft.MvvmLight.Threading;

namespace Fendelix.Phone.ViewModel
{
	public class ConvoMessagesViewModel : ViewModelExtensions
	{
		/// <summary>
		/// Thumbnail and large-picture store, read by content id when building camera and gallery
		/// facades and written just before a platform message is sent.
		/// </summary>
		private CacheManager m_CacheManager;
		private IContactManager m_ContactManager;
		private IConversationManager m_ConversationManager;
        private ObservableCollection<MessageFacade> m_Dialogue;
        private Conversation m_Convo;
        private ConvoViewModel m_ConvoVM;
        private ConvoManagerViewModel m_ConvoManagerViewModel;
		/// <summary>
		/// Outgoing messages built by the CreatePlatformMessageFacade methods but not yet sent,
		/// keyed by message Uid. Entries stay here after SendPlatformMessage sends them.
		/// </summary>
		private Dictionary<string, Message> m_LocalMessages;
		/// <summary>
		/// JPEG bytes of locally taken or chosen pictures, scaled to at most 960 pixels, keyed by
		/// the content id that is also the photo's Guid.
		/// </summary>
		private Dictionary<string, byte[]> m_LocalImages;
		
        public delegate void MessageAdded(MessageFacade msg);
        public event MessageAdded OnMessageAdded;
        /// <summary>
        /// Starts with an empty handler, so ClearDialogue can raise it without a null check, unlike
        /// OnMessageAdded.
        /// </summary>
        public event Action OnClearDialogue = () => {};
        
        /// <summary>
        /// These static fields are shared by every instance, so a picture attachment built in one
        /// view model outlives it. The setter and CreatePlatformMessageFacadeForPicture always
        /// assign both together.
        /// </summary>
        private static string m_LastAttachmentConvoId = null;
        private static MessageFacade m_LastContentAttachment = null;
        public ConvoMessagesViewModel(Conversation convo, CacheManager cache, IConversationManager convomanager, IContactManager contactManager, ConvoManagerViewModel convoManagerViewModel)
		{
            this.m_CacheManager = cache;
            this.m_ContactManager = contactManager;
            this.m_ConversationManager = convomanager;
            this.m_ConvoManagerViewModel = convoManagerViewModel;

            this.m_Convo = convo;
            this.m_ConvoVM = this.m_ConvoManagerViewModel.GetConvoViewModel(convo.Identifier);
            this.m_Dialogue = new ObservableCollection<MessageFacade>();

			this.m_LocalMessages = new Dictionary<string, Message>();
			this.m_LocalImages = new Dictionary<string, byte[]>();
			
			// When this conversation differs from the one that owns the pending attachment, the
			// pending attachment is dropped. Otherwise its message is put back into
			// m_LocalMessages so SendPlatformMessage can still find it by Uid.
			if (convo.Identifier != m_LastAttachmentConvoId) {
                m_LastAttachmentConvoId = null;
                m_LastContentAttachment = null;
			} else {
                Message pendingmessage = m_LastContentAttachment.InnerMessage;
                m_LocalMessages[pendingmessage.Uid] = pendingmessage;
			}

            // Let's start streaming our messages/conversation events
            this.m_Convo.PropertyChanged += OnConvoChanged;

            this.m_ConversationManager.OnMessageReceived += OnMessageReceived;
            this.m_ConversationManager.OnMessageSent += OnMessageSent;
            this.m_ConversationManager.OnUpgradeToGroupConvo += OnUpgradeToGroupConvo;

            this.m_ConvoVM.ContactVM.PropertyChanged += OnContactChanged;
            this.m_ContactManager.OnBlockStatusChanged += OnBlockStatusChanged;
		}

		/// <summary>
		/// Unbinds and clears the facades before detaching handlers. Handlers are removed from the
		/// current m_Convo and m_ConvoVM, which SwitchConvo keeps in step with its own
		/// subscriptions.
		/// </summary>
		public override void Cleanup()
		{
			ClearDialogue();

            this.m_Convo.PropertyChanged -= OnConvoChanged;

            this.m_ConversationManager.OnMessageReceived -= OnMessageReceived;
            this.m_ConversationManager.OnMessageSent -= OnMessageSent;
            this.m_ConversationManager.OnUpgradeToGroupConvo -= OnUpgradeToGroupConvo;

            this.m_ConvoVM.ContactVM.PropertyChanged -= OnContactChanged;
            this.m_ContactManager.OnBlockStatusChanged -= OnBlockStatusChanged;

            base.Cleanup();
		}

		void OnUpgradeToGroupConvo(string origId, string groupId)
		{
			Action action = null;
			
            if(origId.Equals(m_Convo.Identifier)) {
                // The action == null test is always true at this point, so the lambda is built once for
                // each matching event.
                if (action == null) action = () =>
                {
                    SwitchConvo(groupId);
                };
                DispatcherHelper.CheckBeginInvokeOnUI(action);
            }
		}

        /// <summary>
        /// Setting a facade ties it to the current conversation identifier, and setting null clears
        /// both static fields.
        /// </summary>
        public MessageFacade LastAttachment
        {
            get { return m_LastContentAttachment; }
            set
            {
                if (value == null)
                {
                    m_LastAttachmentConvoId = null;
                    m_LastContentAttachment = null;
                }
                else
                {
                    m_LastAttachmentConvoId = m_Convo.Identifier;
                    m_LastContentAttachment = value;
                }
            }
        }
		/// <summary>
		/// Moves the two property-change subscriptions from the old conversation to the new one
		/// before replacing the fields, so the old conversation no longer raises IsTyping or
		/// DisplayName here and Cleanup detaches the right objects. The manager-level events need
		/// no move because they are filtered by m_Convo.Identifier, which now holds the group id.
		/// </summary>
		void SwitchConvo(string newConvoId)
		{
            this.m_Convo.PropertyChanged -= OnConvoChanged;
            this.m_ConvoVM.ContactVM.PropertyChanged -= OnContactChanged;

			this.m_Convo = m_ConversationManager.OpenConversation(newConvoId);
			this.m_ConvoVM = m_ConvoManagerViewModel.GetConvoViewModel(newConvoId);
			
            this.m_Convo.PropertyChanged += OnConvoChanged;
            this.m_ConvoVM.ContactVM.PropertyChanged += OnContactChanged;
			
            // The dialogue is rebuilt on the UI thread because the collection is observed by the
            // view.
            DispatcherHelper.CheckBeginInvokeOnUI(() => 
            {
                ClearDialogue();
                LoadAllMessages();
            });
		}
		
        /// <summary>
        /// Each facade is unbound before the collection is emptied, and listeners are then told
        /// through OnClearDialogue.
        /// </summary>
        private void ClearDialogue() {
            foreach(MessageFacade msgfac in m_Dialogue)
            {
                msgfac.Unbind();
            }
            m_Dialogue.Clear();
            OnClearDialogue();
        }
        

        public ConvoViewModel ConvoVM
        {
            get { return m_ConvoVM; }
        }

        void OnConvoChanged(object sender, PropertyChangedEventArgs e)
        {
            // The property name is parsed case-insensitively into the enum, and only IsTyping
            // leads to notifications, for both typing properties.
            var propertyName = Enum.Parse(typeof(Conversation.PropertyNames), e.PropertyName, true) as Conversation.PropertyNames?;
            switch (propertyName.GetValueOrDefault()) {
                case Conversation.PropertyNames.IsTyping:
                    SafelyRaisePropertyChanged("IsTyping");
                    SafelyRaisePropertyChanged("IsTypingName");
                    break;
            }
        }

        void OnMessageSent(Conversation convo, Message message)
		{
            Action action = null;
			
            // Messages for other conversations are ignored, and matching ones are appended on the
            // UI thread.
            if (convo.Identifier.Equals(m_Convo.Identifier))
			{
                if (action == null) action = () =>
                {
                    AddMessage(message);
                };

                 DispatcherHelper.CheckBeginInvokeOnUI(action);
			}
		}

        void OnMessageReceived(string qosid, Conversation convo, Message message, bool isBlocked)
		{
			Action action = null;
			
            if (convo.Identifier.Equals(m_Convo.Identifier))
			{
                if (action == null) action = () =>
                {
                    AddMessage(message);
                };

                 DispatcherHelper.CheckBeginInvokeOnUI(action);
			}			
		}

        void OnContactChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("DisplayName"))
            {
                SafelyRaisePropertyChanged("DisplayName");
            }
        }

		/// <summary>
		/// A block or unblock can change how any incoming message is shown (see
		/// GenerateMessageFacade), so the whole dialogue is rebuilt rather than patched.
		/// </summary>
		void OnBlockStatusChanged(BlockStatusEventArgs e)
		{
			DispatcherHelper.CheckBeginInvokeOnUI(() => 
            {
                ClearDialogue();
                LoadAllMessages();
            });
		}

		public void LoadAllMessages() {
			LoadAllMessagesFromList(LoadMessageList());
		}
		
		/// <summary>
		/// Every facade is added to m_Dialogue before any OnMessageAdded handler runs, so each
		/// handler already sees the full list. IsLoaded becomes true after the first load, and
		/// ClearDialogue never resets it.
		/// </summary>
		public void LoadAllMessagesFromList(List<MessageFacade> dialogue)
		{
			foreach (var messageFacade in dialogue)
            {
				m_Dialogue.Add(messageFacade);
			}
			foreach (var messageFacade in dialogue)
            {
				if (OnMessageAdded != null) OnMessageAdded(messageFacade);
			}

            IsLoaded = true;
		}

        public bool IsLoaded { get; private set; }

        /// <summary>
        /// Reads and wraps the manager's dialogue for the current conversation while holding the
        /// manager's DialogueLock. It returns a new list without touching m_Dialogue, so a caller
        /// can prepare it first and pass it to LoadAllMessagesFromList.
        /// </summary>
        public List<MessageFacade> LoadMessageList()
		{
			List<MessageFacade> newdialogue = new List<MessageFacade>();
            lock (m_ConversationManager.DialogueLock)
            {
                List<Message> messages = m_ConversationManager.GetDialogue(m_Convo.Identifier);
                foreach (Message message in messages)
                {
                    MessageFacade messageFacade = GenerateMessageFacade(message);
                    newdialogue.Add(messageFacade);
                }
            }
			return newdialogue;
		}

		/// <summary>
		/// Runs on the UI thread through the dispatcher in OnMessageSent and OnMessageReceived. It
		/// appends one facade and raises OnMessageAdded for it.
		/// </summary>
		void AddMessage(Message message)
		{
			MessageFacade facade = GenerateMessageFacade(message);
			m_Dialogue.Add(facade);
			if (OnMessageAdded != null)
				OnMessageAdded(facade);
		}
		
		/// <summary>
		/// Create a new MessageFacade from the underlying Fendelix Phone Core Message
		/// </summary>
		/// <param name="msg"> A Message to wrap</param>
		private MessageFacade GenerateMessageFacade(Message msg)
		{
			MessageFacade messageFacade = new MessageFacade { InnerMessage = msg, MessageId = msg.Uid, Receipt = msg.Receipt, 
				IsOutgoing = msg.Outgoing, Timestamp = msg.Timestamp, Correspondent = msg.CorrespondentId, DisplayType = MessageType.Normal };

			// Only incoming messages from a blocked contact are masked. Outgoing messages are
			// never replaced by the blocked text.
			if (!msg.Outgoing && m_ContactManager.GetContact(msg.CorrespondentId).IsBlocked)
			{
				messageFacade.Body = "***Blocked Message***";
				messageFacade.IsPlatformMessage = false;
				messageFacade.Bind(msg);
				
				return messageFacade;
			}
			// All four extractions run, but the first non-null one wins, in this order: system,
			// then status, then plain body, then content. A message with none of them gets the
			// unknown-type body, and IsPlatformMessage is left at its default.
			SystemMessage systemMessage = SystemMessage.Extract(msg);
			StatusMessage statusMessage = StatusMessage.Extract(msg);
			MessageBody mBody = MessageBody.Extract(msg);
			ContentMessage contentMessage = ContentMessage.Extract(msg);
			
			if (systemMessage != null) 
			{
				messageFacade.Body = systemMessage.Body;
				messageFacade.DisplayType = MessageType.System;
				messageFacade.IsPlatformMessage = false;
			} 
			else if (statusMessage != null)
			{
				messageFacade.Body = statusMessage.Body;
				// For status messages the correspondent shown is the status's Jid rather than the
				// message's CorrespondentId.
				messageFacade.Correspondent = statusMessage.Jid;
				messageFacade.DisplayType = MessageType.Status;
				messageFacade.IsPlatformMessage = false;
			}
			else if (mBody != null)
			{
				messageFacade.Body = mBody.Body;
				messageFacade.IsPlatformMessage = false;
			}
			else if (contentMessage != null)
			{
                GenerateContentMessageFacade(contentMessage, messageFacade, null, false);
			}
			else
			{
				messageFacade.Body = "UNKNOWN MESSAGE TYPE";
			}
			
			messageFacade.Bind(msg);
			return messageFacade;
		}
		
		#region MessageFacadeHelpers
            
        /// <summary>
        /// Fills the content-related fields of a facade. suppliedImage lets a caller that already
        /// holds a decoded thumbnail skip the cache and preview lookups. hideIsForwardable forces
        /// IsForwardable to false, whatever the content says, for locally built outgoing facades.
        /// </summary>
        private void GenerateContentMessageFacade(ContentMessage cm, MessageFacade facade, BitmapImage suppliedImage, bool hideIsForwardable)
        {
            facade.IsPlatformMessage = true;
            facade.IsForwardable = !hideIsForwardable && cm.IsForwardable;

            if (cm.Strings.ContainsKey("text")) facade.Body = cm.Strings["text"];
				
			if (suppliedImage != null) {
                facade.Image = suppliedImage;
			}
			else if ("com.fendelix.ext.camera".Equals(cm.AppId) ||
			         "com.fendelix.ext.gallery".Equals(cm.AppId))
			{
				string contentid = cm.Uid;
                // CheckBeginInvokeOnUI runs at once on the UI thread and queues otherwise. Off the
                // UI thread, facade.Image is therefore still null at the preview check below, so
                // the preview is decoded as well. Both updates are queued in order, and the last
                // one to set Image wins.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
				    BitmapImage thumb = m_CacheManager.GetThumbnail(contentid);
				    if (thumb != null) {
                        facade.Image = thumb;
				    }
                });

				// ContentId is set so later code can match this facade with the images cached
				// under the same id by SendPlatformMessage.
				if (cm.Strings.ContainsKey("file-url")) {
                    facade.ImageUrl = cm.Strings["file-url"];
				}

                facade.ContentId = contentid;
			}
				
			// The inline preview is used only when no image is set yet. A preview key with a null
			// value gets the shared placeholder.
			if (facade.Image == null &&
                cm.Images.ContainsKey("preview"))
			{
				var preview = cm.Images["preview"];
				if (preview != null)
				{
					var binaryData = Convert.FromBase64String(preview);
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        BitmapImage bi = new BitmapImage();
                        bi.SetSource(new MemoryStream(binaryData));
                        facade.Image = bi;
                    });
				} else {
                    facade.Image = PlaceholderImage;
				}
			}

            // A file-size string that long.Parse rejects is caught, which leaves FileSize unset
            // instead of failing the whole facade.
            if (cm.Strings.ContainsKey("file-size"))
			{
				try {
                    facade.FileSize = FormatHelper.FileSizeToString(long.Parse(cm.Strings["file-size"]));
				} catch (Exception e) {}
			}

            if (cm.Strings.ContainsKey("app-name")) 
			{
                facade.AppName = cm.Strings["app-name"];
			}
            if (cm.Strings.ContainsKey("title"))
            {
                facade.Title = cm.Strings["title"];
            }
				
            // The placeholder stays as the app image unless one of the branches below queues a
            // decoded icon. Camera and gallery use constants embedded here, while other apps use
            // their own icon image if present.
            facade.AppImage = PlaceholderImage;
			if ("com.fendelix.ext.camera".Equals(cm.AppId)) {
				const string cicon = "iVBORw0KGgoAAAANSUhEUgAAAB8AAAAfCAIAAACQzIFuAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAAAcNJREFUeNrsVU3LAVEYRSZZ2kiSjTRNzVI2kmzkD0jvwtJKmqbU1DSFUhZYKAt/Qaxl4WMpG1lMpAklycIfUJKTKa96zStzycZZ3G7P0z33+TjPvcZIJGJ4G0yGd+LL/hl284PLTSaO46LR6F9Xp9OpVqun00l/7OFw+C41ADu8/x833uqdYZhMJuNyufTVYbvdIpvJZHI/dhJqwOl08jyvWRkSahUOh+NBV2ezWaPRiMfjKJRqORwOrVZrNBopiuLxePx+fywWs1qtejTTbreHwyGiUNn3+70gCJvNRvUqF/R6vWKxiFI8zZ5IJFCia7crlQqofT5fKpUC3W63q9fruL5QKNRqNUj2OUXa7XaUxWazYS/L8ng8xmX5fF6NFDlJkuR2uxeLxXQ6JZrV5XKJNRQKmc2/WWIfDAaxmc/nROxaiVMU9YJ3xuv1Yh0MBpDN1Xg8HrvdLjY0TROx43wgEMAQ5nK59XoNC9ZsNos+w8WyLNErBqTTabCjt8lk8nbuRFEkfSMBiAfKazab/X4fgUMtaClEZbFYXsCuiuTnAqLf4zqQuoFZ02Qvl8ur1Uo3Nc6WSiXN9/37a3/ZP85+FmAAj4+r1D/rLv4AAAAASUVORK5CYII=";
					
				if (cicon != null)
				{
					var binaryData = Convert.FromBase64String(cicon);
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        BitmapImage bi = new BitmapImage();
                        bi.SetSource(new MemoryStream(binaryData));
                        facade.AppImage = bi;
                    });
				}
			} else if ("com.fendelix.ext.gallery".Equals(cm.AppId)) {
				const string gicon = "iVBORw0KGgoAAAANSUhEUgAAAB8AAAAfCAIAAACQzIFuAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAAAaJJREFUeNpidHNzY6AZYGKgJRg1fWBMZ0HmREZGxsXFMTGRbOWfP3+WLFmyfPlyfG4PDw8nw2iQG1lYgC4j4HZOTk4gGRsb++rVK+KNlpKSmj9/Pjs7u6Wl5bt3727evIkv3PEbLSIiIicnhyzy7NkzCOPz589GRkbkx6qqqurSpUtnz57t7OyMKfv06VNgEJFvupiYGIQhJCREcpohCI4ePTpjxgxeXt5NmzZRx3RgKgKmh927d0PiY/369dTMTTExMcBMUFNTQ0ZiJaDBzMwsOjoayFBXVwfaAREEppni4mJI8iXfdGBCrqioQM5renp6QEPr6+uBtUJubi754Q7MHXV1ddzc3MgRAAwfYOjLyMgAucBEefr06f3795Pj9sLCQkVFRTRBfn5+YJKHc4HOl5CQINl0e3t7R0dHgh4H+iwjI4O0kAEG90EwIL6cIcp0YEEKzMrAIomMYhKol0DIAMvof//+kWH0169fV69eTcDty8EAmMaBpR1JhTAEyMvLozkOS7j/+PHDxMSEvMC5fv06AdMvgcFoi2PUdBwAIMAAcQuMnmp+clYAAAAASUVORK5CYII=";
					
				if (gicon != null)
				{
					var binaryData = Convert.FromBase64String(gicon);
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        BitmapImage bi = new BitmapImage();
                        bi.SetSource(new MemoryStream(binaryData));
                        facade.AppImage = bi;
                    });
				}
			} else if (cm.Images.ContainsKey("icon")) {
                var aicon = cm.Images["icon"];
				if (aicon != null)
				{
					var binaryData = Convert.FromBase64String(aicon);
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        BitmapImage bi = new BitmapImage();
                        bi.SetSource(new MemoryStream(binaryData));
                        facade.AppImage = bi;
                    });
				}
			}
            
			var urlist = cm.GetLaunchableUrls();
			foreach (string url in urlist) {
				if (url.IndexOf("http://") ==0 || url.IndexOf("https://")==0) {
                    facade.LaunchableUrl = url;
					break;
				}
			}
			// Image-only facades get the larger size. For example, a gallery picture with no title
			// and no text gets 196, while one with a caption gets 78.
			if ((facade.Title == null || facade.Title.Equals(string.Empty)) &&
                (facade.Body == null || facade.Body.Equals(string.Empty)))
			{
                facade.ImageMaxSize = 196;
			}
			else
			{
                facade.ImageMaxSize = 78;
			}
        }
			#endregion MessageFacadeHelpers
		
		#region MessagePageProperties
		/// <summary>
		/// A single placeholder bitmap, loaded from a relative resource path, shared by all facades
		/// of all instances.
		/// </summary>
		private static BitmapImage PlaceholderImage  = new BitmapImage(new Uri("/images/ConversationScreen/unknown_app_icon_small.png", UriKind.Relative));

        public bool IsTyping
        {
            get { return m_Convo.IsTyping; }
        }

        public string IsTypingName
        {

            get { return m_Convo.IsTypingTyper; }
        }

        public ObservableCollection<MessageFacade> Dialogue
        {
            get { return m_Dialogue; }
        }

        public string DisplayName
        {
            get { return m_ConvoVM.ContactVM.DisplayName; }
        }


        #endregion MessagePageProperties
		
		/// <summary>
		/// Sends a message through our message queue
		/// </summary>
		/// <param name="msg"> the message to send</param>
		public void SendMessage(Message msg)
		{
			m_ConversationManager.SendMessage(msg);
		}

		/// <summary>
		/// Call to send message to the server indicating that all messages in convo were read
		/// </summary>
		public void ReadMessages()
		{
            // Marks the conversation read through the manager, then refreshes the tile through the
            // main view model so its state follows the read.
            m_ConversationManager.ReadConversation(m_Convo.Identifier);
			ViewModelLocator.MainStatic.UpdateTile();
		}
		/// <summary>
		/// Send to other users that we are typing
		/// </summary>
		/// <param name="enable"> true if we are typing, false if we are not</param>
		public void UpdateAmTyping(bool enable)
		{
			m_ConversationManager.UpdateAmTyping(m_Convo, enable);
		}
		
		public void SaveThumbnail(string token, byte[] data)
		{
			m_CacheManager.SaveThumbnail(token, data);
		}
		public void SaveImage(string token, byte[] data)
		{
			m_CacheManager.SaveLargePicture(token, data);
		}

		public bool ConvoHasBeenDeleted()
		{
			// A null result from the manager for the current identifier is taken to mean the
			// conversation no longer exists.
			return m_ConversationManager.GetConversation(m_Convo.Identifier) == null;
		}
		
		/// <summary>
		/// Builds an unsent picture message. The full image is decoded once, then a 150-pixel JPEG
		/// becomes the inline base64 thumbnail and a 960-pixel JPEG is kept in m_LocalImages. The
		/// full-size picture is uploaded under a new Guid that serves as the content id. The size
		/// placed in the message is the byte length of the 960-pixel copy. The facade is stored in
		/// m_LocalMessages and as the static last attachment, but it is not added to Dialogue.
		/// </summary>
		public MessageFacade CreatePlatformMessageFacadeForPicture(Stream stream, bool fromCamera)
		{
			BitmapImage fullImage = new BitmapImage();
			BitmapImage thumbnail = new BitmapImage();
			
			// CreateOptions None makes the images decode at once rather than on first display, so
			// PixelWidth and PixelHeight are available for the scaling below.
			fullImage.CreateOptions = BitmapCreateOptions.None;
			thumbnail.CreateOptions = BitmapCreateOptions.None;
			
			fullImage.SetSource(stream);
			string photoid = Guid.NewGuid().ToString();
			string appid = fromCamera ? "com.fendelix.ext.camera" : "com.fendelix.ext.gallery";
            MemoryStream thumbstream = GetStreamForPicture(fullImage, 150);

            m_LocalImages[photoid] = GetStreamForPicture(fullImage, 960).ToArray();
			
			// The upload starts here, before the message is sent, keyed by photoid so the sent
			// message's content id refers to the uploaded picture.
			UploadPicture(appid, fullImage, photoid);
			// SaveJpeg leaves the stream at its end; the thumbnail is decoded from the start.
			thumbstream.Seek(0, SeekOrigin.Begin);
			thumbnail.SetSource(thumbstream);
			Message theMessage;
			if (fromCamera)
			{
				theMessage =
					Message.OutgoingCameraPictureMessage(m_Convo.Identifier, System.Convert.ToBase64String(thumbstream.ToArray()),
					                                     m_LocalImages[photoid].Length, photoid, ViewModelLocator.MainStatic.Core.Network.CurrentServerTime);
			}
			else
			{
				theMessage =
					Message.OutgoingGalleryPictureMessage(m_Convo.Identifier, System.Convert.ToBase64String(thumbstream.ToArray()),
					                                      m_LocalImages[photoid].Length, photoid, ViewModelLocator.MainStatic.Core.Network.CurrentServerTime);
			}
			
			MessageFacade theFacade = new MessageFacade { InnerMessage = theMessage, MessageId = theMessage.Uid };
	    	// The already decoded thumbnail is passed in, so the facade shows it at once without a
	    	// cache lookup or preview decode.
	    	GenerateContentMessageFacade(ContentMessage.Extract(theMessage), theFacade, thumbnail, true);
			
			m_LocalMessages[theMessage.Uid] = theMessage;
            m_LastContentAttachment = theFacade;
            m_LastAttachmentConvoId = m_Convo.Identifier;

			return theFacade;
		}
		
		/// <summary>
		/// Finds a message by Uid in the conversation binid while holding DialogueLock, then copies
		/// its content attachment into a new outgoing message for the current conversation. It
		/// returns null if the message is not found or carries no content. Unlike the picture
		/// variant, the result is not recorded as the last attachment.
		/// </summary>
		public MessageFacade CreatePlatformMessageFacadeForMessage(string binid, string messageid)
		{
			Message prevmessage = null;
			
            lock (m_ConversationManager.DialogueLock)
            {
                List<Message> messages = m_ConversationManager.GetDialogue(binid);
                foreach (Message message in messages)
                {
                    if (messageid.Equals(message.Uid))
                    {
                        prevmessage = message;
                        break;
                    }
                }
            }
			if (prevmessage == null) return null;

			ContentMessage cm = ContentMessage.Extract(prevmessage);
			if (cm != null)
			{
                Message theMessage =
                    Message.OutgoingMessage(m_Convo.Identifier, ViewModelLocator.MainStatic.Core.Network.CurrentServerTime);

                theMessage.Attachments.Assign(ContentMessage.Create(theMessage.Uid, cm));

                MessageFacade theFacade = new MessageFacade { InnerMessage = theMessage, MessageId = theMessage.Uid };
                GenerateContentMessageFacade(ContentMessage.Extract(theMessage), theFacade, null, true);

                m_LocalMessages[theMessage.Uid] = theMessage;

                return theFacade;
			}
			
            return null;
		}
		
		/// <summary>
		/// Unknown ids are ignored. Before sending, the kept large picture and the decoded preview
		/// are stored in the cache under the content id. This lets GenerateContentMessageFacade
		/// find the thumbnail by that id when the sent message returns through OnMessageSent.
		/// </summary>
		public void SendPlatformMessage(string messageId)
		{
			if (m_LocalMessages.ContainsKey(messageId))
			{
				Message thisMessage = m_LocalMessages[messageId];
				ContentMessage cm = ContentMessage.Extract(thisMessage);
				if (cm != null)
				{
					string contentid = cm.Uid;
					if (m_LocalImages.ContainsKey(contentid)) {
						SaveImage(contentid, m_LocalImages[contentid]);
					}
					if (cm.Images.ContainsKey("preview")) {
						var preview = cm.Images["preview"];
						if (preview != null)
						{
							var binaryData = Convert.FromBase64String(preview);
							SaveThumbnail(contentid, binaryData);
						}
					}
				}
				SendMessage(thisMessage);
			}
			
		}

        /// <summary>
        /// Scales so the longer side equals maxdimension while keeping the aspect ratio, with
        /// integer division. For example, 1200x1600 at 960 becomes 720x960, and at 150 becomes
        /// 112x150. Images already within the limit keep their size, and a square takes the else
        /// branch. The JPEG is written at quality 60, and the stream is left positioned at its end.
        /// </summary>
        private MemoryStream GetStreamForPicture(BitmapImage pic, int maxdimension)
        {
            MemoryStream ms = new MemoryStream(10 * 1024);
            WriteableBitmap wb = new WriteableBitmap(pic);

            int width = pic.PixelWidth;
            int height = pic.PixelHeight;
            
            if (width > maxdimension || height > maxdimension) {
                if (width < height) {
                    width = maxdimension * width / height;
                    height = maxdimension;
                } else {
                    height = maxdimension * height / width;
                    width = maxdimension;
                }
            }

            wb.SaveJpeg(ms, width, height, 0, 60);
            return ms;
        }

        /// <summary>
        /// Encodes the picture at its full pixel size at quality 60 and passes the bytes with the
        /// app id and content id to the conversation manager view model.
        /// </summary>
        private void UploadPicture(string appid, BitmapImage image, string contentid)
        {
            WriteableBitmap wb = new WriteableBitmap(image);

            MemoryStream ms = new MemoryStream();
            wb.SaveJpeg(ms, image.PixelWidth, image.PixelHeight, 0, 60);

            m_ConvoManagerViewModel.SendPictureForMessage(appid, ms.ToArray(), contentid);
        }
    }
}
