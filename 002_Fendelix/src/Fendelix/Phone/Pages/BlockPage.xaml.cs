/*
 * Runs the blocked-contacts page. Each time the page is navigated to, it queues a flush of the
 * contacts manager's delayed updates. Tapping a contact opens a profile route built from that
 * contact's identifier, and the application bar button opens the block chooser.
 */
using Microsoft.Phone.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Fendelix.Phone.ViewModel;

namespace Fendelix.Phone.Pages
{
    public partial class BlockPage : PhoneApplicationPage
    {
        public BlockPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // BeginInvoke queues the flush to run on the UI dispatcher after OnNavigatedTo
            // returns, rather than inside it.
            Dispatcher.BeginInvoke(() => {
                ViewModelLocator.MainStatic.ContactsManagerVM.FlushDelayedUpdates();
            });
        }

        private void BlockedContactClicked(object sender, System.Windows.Input.GestureEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            if (fe == null)
                return;

            ContactViewModel cvm = fe.DataContext as ContactViewModel;
            this.NavigationService.Navigate(new Uri(String.Format("/ProfileBacktrack/{0}/3", cvm.Identifier), UriKind.Relative));
        }

        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {
            this.NavigationService.Navigate(new Uri(String.Format("/BlockChooser"), UriKind.Relative));
        }
    }
}
