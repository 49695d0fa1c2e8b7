using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.ViewModel
{
    /// <summary>
    /// What a conversation page shows of one core Message. ConvoMessagesViewModel fills it in;
    /// Bind follows the message's delivery state, so Receipt changes as the message moves on, and
    /// Unbind stops that. The pictures are set later on the UI thread, so their changes are
    /// raised for the bindings.
    /// </summary>
    public class MessageFacade : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private Message m_BoundMessage;
        private string m_Receipt;
        private BitmapImage m_Image;
        private BitmapImage m_AppImage;

        public Message InnerMessage { get; set; }

        /// <summary>
        /// The message's Uid.
        /// </summary>
        public string MessageId { get; set; }

        /// <summary>
        /// Tells messages apart the way Message.Equals does: direction, conversation, sender and
        /// Uid.
        /// </summary>
        public string MessageUniqueId
        {
            get
            {
                return (InnerMessage.Outgoing ? "out/" : "in/") + InnerMessage.BinId + "/" + InnerMessage.CorrespondentId + "/" + InnerMessage.Uid;
            }
        }

        /// <summary>
        /// The delivery state as Message.StateToReceipt writes it: "..." sending, "S" sent, "P"
        /// pushed, "D" delivered, "R" read, "X" failed.
        /// </summary>
        public string Receipt
        {
            get { return m_Receipt; }
            set
            {
                m_Receipt = value;
                NotifyPropertyChanged("Receipt");
            }
        }

        public bool IsOutgoing { get; set; }
        public DateTime Timestamp { get; set; }
        public string Correspondent { get; set; }
        public MessageType DisplayType { get; set; }
        public string Body { get; set; }

        /// <summary>
        /// True for rich content (pictures, app content), shown in a PlatformMessage.
        /// </summary>
        public bool IsPlatformMessage { get; set; }
        public bool IsForwardable { get; set; }

        public BitmapImage Image
        {
            get { return m_Image; }
            set
            {
                m_Image = value;
                NotifyPropertyChanged("Image");
                NotifyPropertyChanged("ImageAvailable");
            }
        }

        public bool ImageAvailable
        {
            get { return m_Image != null; }
        }

        /// <summary>
        /// Where the full picture can be downloaded; null when only the cached copy exists.
        /// </summary>
        public string ImageUrl { get; set; }

        /// <summary>
        /// The content id the picture is cached under.
        /// </summary>
        public string ContentId { get; set; }
        public string FileSize { get; set; }
        public string AppName { get; set; }
        public string Title { get; set; }

        public BitmapImage AppImage
        {
            get { return m_AppImage; }
            set
            {
                m_AppImage = value;
                NotifyPropertyChanged("AppImage");
            }
        }

        /// <summary>
        /// The first http or https address of the content, opened in the browser on a tap.
        /// </summary>
        public string LaunchableUrl { get; set; }
        public double ImageMaxSize { get; set; }

        /// <summary>
        /// The sender's picture.
        /// </summary>
        public BitmapImage DisplayPic
        {
            get { return ViewModelLocator.MainStatic.ProfilePicManager.GetProfilePicThumb(Correspondent); }
        }

        public void Bind(Message message)
        {
            Unbind();
            InnerMessage = message;
            m_BoundMessage = message;
            m_BoundMessage.PropertyChanged += OnMessageChanged;
        }

        public void Unbind()
        {
            if (m_BoundMessage != null)
            {
                m_BoundMessage.PropertyChanged -= OnMessageChanged;
                m_BoundMessage = null;
            }
        }

        private void OnMessageChanged(object sender, PropertyChangedEventArgs e)
        {
            // The message raises only ReadState; Receipt is derived from it.
            if (Message.PropertyNames.ReadState.ToString().Equals(e.PropertyName))
            {
                Receipt = ((Message)sender).Receipt;
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
