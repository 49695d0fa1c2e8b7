/*
 * Provides the EULA popup content. The agree button sets Agreed and raises OnAgreed, and two
 * hyperlink buttons open the privacy and terms pages through a WebBrowserTask.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Fendelix.Phone.ViewComponents;
using Microsoft.Phone.Tasks;

namespace Fendelix.Phone.Views
{
	public partial class EulaPopup : UserControl
	{
        public EulaPopup()
		{
			InitializeComponent();
		}

        /// <summary>
        /// Delegate behind the OnAgreed event; the add and remove accessors combine handlers into
        /// it and take them out.
        /// </summary>
        private Action OnAgreedInvoker;
        public event Action OnAgreed
        {
            add { OnAgreedInvoker += value; }
            remove { OnAgreedInvoker -= value; }
        }
        /// <summary>
        /// HomePage2 reads this when the popup closes to tell an agreement from a plain close.
        /// </summary>
        public bool Agreed = false;

        private void Agree_Click(object sender, RoutedEventArgs e)
        {
            Agreed = true;
            if (OnAgreedInvoker != null)
                OnAgreedInvoker();
        }

        private void HyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            WebBrowserTask task = new WebBrowserTask();
            task.Uri = new Uri(String.Format("http://fendelix.example/privacy"));
            task.Show();
        }

        private void HyperlinkButton_Click_1(object sender, RoutedEventArgs e)
        {
            WebBrowserTask task = new WebBrowserTask();
            task.Uri = new Uri(String.Format("http://fendelix.example/tos"));
            task.Show();
        }
    }
}
