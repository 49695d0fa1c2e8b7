/*
 * Code-behind for the account page. It copies the username, navigates to the invite, name, email
 * and email-confirmation pages by relative URI, and confirms a reset of the app through a yes/no
 * popup inherited from PopupPhoneApplicationPage.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Fendelix.Phone.Core.Helpers;
using Microsoft.Phone.Controls;

namespace Fendelix.Phone.Views
{
    public partial class AccountPage : PopupPhoneApplicationPage
    {
        

        // Constructor
        public AccountPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
        }

        private void CopyUsernameMenuClick(object sender, RoutedEventArgs e)
        {
            // The page expects an AccountViewModel as its DataContext; the username is put on the
            // clipboard as it stands.
            var ac = DataContext as ViewModel.AccountViewModel;
            Clipboard.SetText(ac.Username);
        }

        private void InviteMenuClick(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/TellAFriend", UriKind.RelativeOrAbsolute));
        }

        private void NameTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/YourName", UriKind.RelativeOrAbsolute));
        }

        private void EmailTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/YourEmail", UriKind.RelativeOrAbsolute));
        }

        private void EmailConfirmedTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/ConfirmEmail", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Asks for confirmation, using "reset" and "cancel" as the button labels. Only confirming
        /// calls ViewModelLocator.Reset and then navigates back; it does the reset before leaving
        /// the page. Cancelling does nothing.
        /// </summary>
        private void ResetFendelixTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            ShowYesNoPopup("Are you sure you would like to reset Fendelix?", StringResources.ResetFendelix_Popup, "reset", "cancel", () =>
            {
                ViewModel.ViewModelLocator.Reset();
                NavigationService.GoBack();
            }, () => { });
        }
    }
}
