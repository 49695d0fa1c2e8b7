/*
 * Shows one status message in a conversation, with the message body as its text. It raises events
 * that carry the message when the bubble or its display picture is tapped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Fendelix.Phone.ViewModel;
using Fendelix.Phone.Core.Datatypes;
using Microsoft.Phone.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Net;

namespace Fendelix.Phone.ViewComponents
{
    public partial class StatusConvoBubble : ConvoBubble
    {
        public delegate void Clicked(MessageFacade msg);
        public delegate void DisplayPicClicked(MessageFacade msg);

        public event Clicked OnClicked;
        public event DisplayPicClicked OnDisplayPicClicked;

        public StatusConvoBubble(MessageFacade msg, BitmapImage displayPic)
        {
            InitializeComponent();
            // The message is stored as DataContext, and both handlers read it back from there.
            DataContext = msg;
            BodyText.Text = msg.Body;
        }

        private void DisplayPicTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // msg is null if DataContext no longer holds a MessageFacade; subscribers get that
            // null.
            MessageFacade msg = DataContext as MessageFacade;
            if (OnDisplayPicClicked != null)
            {
                OnDisplayPicClicked(msg);
            }
        }

        /// <summary>
        /// A left-button release anywhere on the control raises OnClicked with the stored message.
        /// </summary>
        private void UserControl_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MessageFacade msg = DataContext as MessageFacade;
            if (OnClicked != null)
            {
                OnClicked(msg);
            }
        }
    }
}
