using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using Fendelix.Phone.ViewComponents;
using Fendelix.Phone.Core.Datatypes;
using GalaSoft.MvvmLight.Messaging;
using Fendelix.Phone.Core.Helpers;

namespace Fendelix.Phone.ViewModel
{
    /// <summary>
    /// The view model for the Conversation. Designed for consumption by the views to show a conversation,
    /// and pass on changed values in the model to the views for rendering.
    /// </summary>
    public class ConvoViewModel : ViewModelExtensions
    {
        #region Private Fields

        /// <summary>
        /// The contact associated with this conversation.
        /// </summary>
        private Contact m_Contact;
        /// <summary>
        /// The conversation to be displayed.
        /// </summary>
        private Conversation m_Convo;
        /// <summary>
        /// The contact's view model.
        /// </summary>
        private ContactViewModel m_ContactViewModel;

        /// <summary>
        /// The placeholder image.
        /// </summary>
        private static BitmapImage PlaceholderImage = new BitmapImage(new Uri("/images/image_placeholder.jpg", UriKind.RelativeOrAbsolute));

        /// <summary>
        /// Used to cache the webdings font family.
        /// </summary>
        private FontFamily m_WebdingsFont = new FontFamily("Webdings");

        /// <summary>
        /// The contacts manager view model, to allow bindings.
        /// </summary>
        private ContactsManagerViewModel m_ContactsManagerVM;

        /// <summary>
        /// Cache the bitmap image, wheee.
        /// </summary>
        private BitmapImage m_cachedImg;

        /// <summary>
        /// Cache the last message id we cached, for thruthiness.
        /// </summary>
        private String m_cachedImgMsgId;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor for this view model.
        /// </summary>
        /// <param name="convo">The conversation to show.</param>
        /// <param name="contact">The contact associated with this conversation.</param>
        public ConvoViewModel(Conversation convo, Contact contact, ContactsManagerViewModel contactsManagerVM)
        {
            m_Contact = contact;
            m_ContactsManagerVM = contactsManagerVM;
            // contact must not be null, as its Identifier is read here.
            m_ContactViewModel = contactsManagerVM.GetContactViewModel(m_Contact.Identifier);
            m_Convo = convo;
            // This subscription keeps the view model reachable from the conversation until Cleanup
            // removes it.
            m_Convo.PropertyChanged += OnConvoChanged;
        }

        // Hack to cleanup view model.
        // When a convo is removed, the convo is not deleted (so that it can re-appear again from a starred contact)
        // so the below needs to be used to unsubscribe the property changed handler.
        public override void Cleanup()
        {
            m_Convo.PropertyChanged -= OnConvoChanged;

            base.Cleanup();
        }

        #endregion

        #region Event Handler

        /// <summary>
        /// When the convo changes, raise the appropriate events.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnConvoChanged(object sender, PropertyChangedEventArgs e)
        {
            // Enum.Parse throws if the raised name is not a member of Conversation.PropertyNames,
            // so the conversation must only raise names that exist in that enum. Names are matched
            // ignoring case.
            var propertyName = Enum.Parse(typeof(Conversation.PropertyNames), e.PropertyName, true) as Conversation.PropertyNames?;

            // Convo changed, signal our content bindings!
            if (propertyName == Conversation.PropertyNames.ConvoContent)
            {               
                // Every binding derived from the last message is refreshed together, because a new
                // message can change its text, time, direction, picture and receipt at once.
                SafelyRaisePropertyChanged("ConversationText");
                SafelyRaisePropertyChanged("LastTimestamp");
                SafelyRaisePropertyChanged("IsOutgoing");
                SafelyRaisePropertyChanged("SortingTimestamp");
                SafelyRaisePropertyChanged("LastMessageIsPicture");
                SafelyRaisePropertyChanged("ConversationImage");
                SafelyRaisePropertyChanged("ConversationReceiptImage");
                return;
            }
            // Convo read receipt changed, signal our bindings!
            else if (propertyName == Conversation.PropertyNames.LastReadState)
            {
                // The receipt image is refreshed here too, as it has separate read and unread
                // variants.
                SafelyRaisePropertyChanged("IsUnread");
                SafelyRaisePropertyChanged("TextColor");
                SafelyRaisePropertyChanged("ConversationReceiptImage");
                return;
            }
        }

        /// <summary>
        /// Signal that the displayed time of the last message should be refreshed.
        /// </summary>
        public void UpdateLastMessageTime()
        {
            // Called from outside because the displayed time is relative to the current server
            // time and changes without the conversation changing.
            SafelyRaisePropertyChanged("LastTimestamp");
        }

        #endregion 

        #region Bindings

        /// <summary>
        /// Get the associated contact's view model.
        /// 
        /// We provide this here since ConvoModel doesn't contain any information about the contact
        /// itself. Binding our items to these fields allow for convienence to the views. 
        ///      ( convo.ContactVM.FirstName --- as opposed to contacy)
        /// </summary>
        public ContactViewModel ContactVM
        {
            get
            {
                return m_ContactViewModel;
            }
        }

        /// <summary>
        /// Get the convo's identifier.
        /// </summary>
        public String Identifier
        {
            get
            {
                return m_Convo.Identifier;
            }
        }

        /// <summary>
        /// Get whether or not this convo is unread
        /// </summary>
        public Visibility IsUnread
        {
            get
            {
                if (!m_Convo.IsUnread)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Get whether or not the last message is outgoing.
        /// </summary>
        public bool IsOutgoing
        {
            get
            {
                return m_Convo.HasLastMessage ? m_Convo.LastMessageOutgoing : false;
            }
        }

        /// <summary>
        /// What to show in the leave string.
        /// </summary>
        public string LeaveWording
        {
            get
            {
                if (ContactVM.IsGroup)
                    return "leave conversation";
                else
                    return "delete conversation";
            }
        }

        /// <summary>
        /// Get the time the last message was sent.
        /// </summary>
        public String LastTimestamp
        {
            get
            {
                if (!m_Convo.HasLastMessage)
                    return String.Empty;
                return FormatHelper.convertTimeToString( DateTime.FromFileTime(m_Convo.LastMessageTimestamp),
                                                        ViewModelLocator.MainStatic.Core.Network.CurrentServerTime,
                                                        true);
            }
        }

        /// <summary>
        /// Get the timestamp to sort by.
        /// </summary>
        public long SortingTimestamp
        {
            get
            {
                if (!m_Convo.HasLastMessage)
                {
                    // With no messages, an empty group sorts at 0, below every other conversation
                    // without messages, which sort at 1.
                    if (m_Contact.IsGroup && m_Contact.GroupMembers.Count() == 0)
                        return 0;
                    else
                        return 1;
                }

                return m_Convo.SortingTimestamp;
            }
        }

        /// <summary>
        /// Get the color to display the text in.
        /// </summary>
        public System.Windows.Media.Brush TextColor
        {
            get
            {
                if (m_Convo.IsUnread)
                    return ViewComponents.Theming.AccentBrush;

                return ViewComponents.Theming.TextColorBrush;
            }
        }

        /// <summary>
        /// Get the last receipt from the last message. Also holds the state of this convo,
        /// whether or not the recipient has opened this conversation.
        /// </summary>
        /// <returns></returns>
        public Message.MessageState GetLastReceipt()
        {
            if (!m_Convo.HasLastMessage)
                return Message.MessageState.Connecting;
            return m_Convo.LastMessageReadState;
        }

        /// <summary>
        /// Get the picture of the last message.
        /// </summary>
        public BitmapImage ConversationImage
        {
            get
            {
                // The decoded picture is reused while the last message id is the same, so the
                // Base64 string is decoded once per message rather than on every binding read.
                if (m_Convo.HasLastMessage && m_Convo.LastMessageId.Equals(m_cachedImgMsgId))
                    return m_cachedImg;

                // Both null and empty picture strings fall through to the shared placeholder
                // image.
                if (m_Convo.HasLastMessage && m_Convo.LastMessagePicture && m_Convo.Picture != null && !String.Empty.Equals(m_Convo.Picture))
                {
                    var imageByteArray = Convert.FromBase64String(m_Convo.Picture);
                    // The cache is replaced with the image for the new message before its id is
                    // recorded, so the id always matches the cached image.
                    m_cachedImg = new BitmapImage();
                    m_cachedImg.SetSource(new MemoryStream(imageByteArray));
                    m_cachedImgMsgId = m_Convo.LastMessageId;
                    return m_cachedImg;
                }
                return PlaceholderImage;
            }
        }

        /// <summary>
        /// Return whether or not the last message is a picture.
        /// </summary>
        public Visibility LastMessageIsPicture
        {
            get
            {
                if (m_Convo.HasLastMessage && m_Convo.LastMessagePicture)
                {
                    return Visibility.Visible;
                }
                else
                    return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Get the conversation text to display.
        /// </summary>
        public string ConversationText
        {
            get
            {
                if (m_Convo.HasLastMessage)
                {
                    // An incoming last message from a blocked correspondent is masked in the list
                    // instead of showing its text.
                    if (!m_Convo.LastMessageOutgoing && m_ContactsManagerVM.GetContactViewModel(m_Convo.LastMessageCorrespondent).IsBlocked)
                        return "\t***Blocked Message***";
                    return "\t " + m_Convo.LastMessageString;
                }
                else
                    return "Nothing Yet";
            }
        }

        /// <summary>
        /// Get the receipt image to display, checks, circles, etc.
        /// </summary>
        public BitmapImage ConversationReceiptImage
        {
            get
            {
                // No receipt icon is shown for a conversation without messages.
                if (!m_Convo.HasLastMessage)
                {
                    return null;
                }

                // we are receiving this check..
                if (!m_Convo.LastMessageOutgoing)
                {
                    // if this convo isnt unread..
                    if (!m_Convo.IsUnread)
                        return Theming.CheckIncomingBrush;
                    else
                        return Theming.UnreadCheckIncomingBrush;
                }
                else
                {

                    // if this convo isnt unread..
                    if (!m_Convo.IsUnread)
                    {
                        // Each message state maps to its own check image, and the unread branch
                        // below repeats the same mapping with unread-styled images.
                        switch (GetLastReceipt())
                        {
                            case Message.MessageState.Connecting:
                                {
                                    return Theming.CheckConnectingBrush;
                                }
                            case Message.MessageState.HitServer:
                            case Message.MessageState.Sent:
                                {
                                    return Theming.CheckSBrush;
                                }
                            case Message.MessageState.Pushed:
                                {
                                    return Theming.CheckLilDBrush;
                                }
                            case Message.MessageState.Delivered:
                                {
                                    return Theming.CheckDBrush;
                                }
                            case Message.MessageState.Received:
                                {
                                    return Theming.CheckRBrush;
                                }
                            case Message.MessageState.Failed:
                                {
                                    return Theming.CheckErrorBrush;
                                }
                        }
                    }
                    else
                    {
                        switch (GetLastReceipt())
                        {
                            case Message.MessageState.Connecting:
                                {
                                    return Theming.UnreadCheckConnectingBrush;
                                }
                            case Message.MessageState.HitServer:
                            case Message.MessageState.Sent:
                                {
                                    return Theming.UnreadCheckSBrush;
                                }
                            case Message.MessageState.Pushed:
                                {
                                    return Theming.UnreadCheckLilDBrush;
                                }
                            case Message.MessageState.Delivered:
                                {
                                    return Theming.UnreadCheckDBrush;
                                }
                            case Message.MessageState.Received:
                                {
                                    return Theming.UnreadCheckRBrush;
                                }
                            case Message.MessageState.Failed:
                                {
                                    return Theming.UnreadCheckErrorBrush;
                                }
                        }
                    }
                }

                // Reached for any state not listed in the switches, and then no receipt image is
                // shown.
                return null;
            }
        }

        #endregion
    }
}
