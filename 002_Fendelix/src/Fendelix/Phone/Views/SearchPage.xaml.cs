/*
 * Looks up a user by username. The text is first validated with FormatHelper. If a local contact
 * has exactly that username, the page opens its profile at once. Otherwise it asks MainViewModel
 * to find the contact remotely and shows a progress bar meanwhile.
 */
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Fendelix.Phone.ViewModel;
using Fendelix.Phone.Core.Helpers;
using System;
using System.Windows.Controls;

namespace Fendelix.Phone.Views
{
    public partial class SearchPage : PopupPhoneApplicationPage
    {
        /// <summary>
        /// Starts true and is false only while a FindContact call is outstanding; btnSearch_Click
        /// returns early while it is false.
        /// </summary>
        bool m_Completed = true;
        string m_LastPos = null;

        public SearchPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Focus is set through the dispatcher, so it runs after this navigation handler
            // returns.
            Dispatcher.BeginInvoke(()=>
                                       {
                                           txtUsername.Focus();
                                       });

        }

        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            if (!m_Completed)
                return;

            var VM = DataContext as MainViewModel;

            var username = txtUsername.Text;
            var usernameError = FormatHelper.CheckUsername(username);

            if (usernameError != FormatHelper.UsernameError.Ok)
            {
                var message = "";

                if (usernameError == FormatHelper.UsernameError.InvalidCharacters)
                {
                    message = "The username you've entered contains invalid characters";
                }
                else if (usernameError == FormatHelper.UsernameError.TooLong)
                {
                    message = "The username you've entered is too long";
                }
                else if (usernameError == FormatHelper.UsernameError.TooShort)
                {
                    message = "The username you've entered is too short";
                }

                ShowOkPopup("Error", message);
                return;
            }

            var contacts = VM.ContactsManagerVM.AllContacts;

            // The contacts collection is locked while it is scanned. The comparison uses
            // string.Equals, so it is case-sensitive.
            lock(contacts)
            {
                foreach(var c in contacts)
                {
                    if(username.Equals(c.Username))
                    {
                        // Example: identifier 42 gives the route "/ProfileBacktrack/42/1".
                        NavigationService.Navigate(new Uri(string.Format("/ProfileBacktrack/{0}/1", c.Identifier), UriKind.Relative));
                        return;
                    }
                }
            }

            m_Completed = false;
            VM.FindContact(username, (result) =>
            {
                // When IsCompleted is true, the found contact is read from AsyncState; otherwise
                // the not-found popup is shown.
                if (result.IsCompleted) {
                    var contact = result.AsyncState as Fendelix.Phone.Core.Datatypes.Contact;
                    NavigationService.Navigate(new Uri(string.Format("/ProfileBacktrack/{0}/1", contact.Identifier), UriKind.Relative));
                }
                else {
                    ShowOkPopup("Error", string.Format("No user with the username {0} was found.", username));
                }

                m_Completed = true;

                searchProgress.Visibility = System.Windows.Visibility.Collapsed;
                searchProgress.IsIndeterminate = false;
            });

            searchProgress.Visibility = System.Windows.Visibility.Visible;
            searchProgress.IsIndeterminate = true;
        }
    }
}
