/*
 * Shows a system message's body in a conversation bubble and raises OnClicked with that message
 * when the bubble gets a left mouse-button release. The message is set as the DataContext, and its
 * body is also written straight to BodyText.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Fendelix.Phone.ViewModel;
using System.Windows.Media.Imaging;

namespace Fendelix.Phone.ViewComponents
{
    public partial class SystemConvoBubble : ConvoBubble
    {
        public delegate void Clicked(MessageFacade msg);
        Clicked m_OnClicked;

        public SystemConvoBubble(MessageFacade msg, BitmapImage displayPic)
        {
            InitializeComponent();
            this.DataContext = msg;
            this.BodyText.Text = msg.Body;
        }

        public event Clicked OnClicked
        {
            add
            {
                // Lock-free add: the combined delegate is built from a snapshot and installed with
                // CompareExchange only if the field still holds that snapshot; otherwise the loop
                // retries with the value another thread stored.
                Clicked tmpEvent = m_OnClicked;
                Clicked previousHandler;
                do
                {
                    previousHandler = tmpEvent;
                    Clicked newHandler = (Clicked)Delegate.Combine(previousHandler, value);
                    tmpEvent = System.Threading.Interlocked.CompareExchange<Clicked>(ref m_OnClicked, newHandler, previousHandler);
                } while (tmpEvent != previousHandler);
            }
            remove
            {
                Clicked tmpEvent = m_OnClicked;
                Clicked previousHandler;
                do
                {
                    previousHandler = tmpEvent;
                    // Same retry loop as add, using Delegate.Remove; removing a handler that was
                    // never added leaves the list unchanged.
                    Clicked newHandler = (Clicked)Delegate.Remove(previousHandler, value);
                    tmpEvent = System.Threading.Interlocked.CompareExchange<Clicked>(ref m_OnClicked, newHandler, previousHandler);
                } while (tmpEvent != previousHandler);
            }
        }

        /// <summary>
        /// m_OnClicked is read twice here, so a handler removed between the check and the call on another
        /// thread could leave it null.
        /// </summary>
        private void UserControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            MessageFacade msg = this.DataContext as MessageFacade;
            if (m_OnClicked != null)
                m_OnClicked(msg);
        }

    }
}
