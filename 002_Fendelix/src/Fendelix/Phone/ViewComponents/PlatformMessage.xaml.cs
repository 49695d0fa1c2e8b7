/*
 * Code-behind for a message control. It turns taps on the message content and on the forward
 * element into the OnContentTap and OnForwardTap events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Fendelix.Phone.ViewComponents
{
    public partial class PlatformMessage : UserControl
    {
        /// <summary>
        /// Both events start with an empty handler, so raising them works even with no outside
        /// subscriber.
        /// </summary>
        public event Action OnContentTap = () => { };
        public event Action OnForwardTap = () => { };

        public PlatformMessage()
        {
            InitializeComponent();
        }

        private void ContentTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (OnContentTap != null)
                OnContentTap();
            else
                e.Handled = false;
        }

        private void ForwardTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (OnForwardTap != null)
                OnForwardTap();
        }
    }
}
