/*
 * Lets the user change the account email held by the AccountViewModel in the page's DataContext.
 * The application bar's change button is enabled only while the typed address differs from the
 * current one. A click shows an indeterminate progress bar and calls ChangeEmail. On success the
 * page navigates back; on failure it shows an error popup. A flag blocks further clicks until the
 * request succeeds or the popup is dismissed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Net;
using GalaSoft.MvvmLight.Messaging;
using System.Windows.Threading;
using Fendelix.Phone.ViewModel;

namespace Fendelix.Phone.Views {
    public partial class YourEmailPage : PopupPhoneApplicationPage {
        public YourEmailPage() {
            InitializeComponent();
        }

        bool m_BlockUi = false;

        /// <summary>
        /// Application bar buttons are not generated as named fields, so the button is taken from
        /// index 0 of the bar when the page is navigated to.
        /// </summary>
        ApplicationBarIconButton btnChange;

        protected override void OnNavigatedTo(NavigationEventArgs e) {
            base.OnNavigatedTo(e);
            btnChange = ApplicationBar.Buttons[0] as ApplicationBarIconButton;
        }

        private void btnChange_Click(object sender, EventArgs e) {
            // Ignores clicks while a request is in flight, so ChangeEmail is never started twice
            // at once.
            if(m_BlockUi) {
                return;
            }

            AccountViewModel accountViewModel = this.DataContext as AccountViewModel;

            m_BlockUi = true;

            ShowProgress();
            
            accountViewModel.ChangeEmail(txtEmail.Text,
                delegate {
                    // Both callbacks are posted to the page's dispatcher because they change
                    // controls, which may only be touched on the UI thread.
                    this.Dispatcher.BeginInvoke(delegate {
                        m_BlockUi = false;

                        HideProgress();

                        NavigationService.GoBack();
                    });
                },
                delegate(string message) {
                    this.Dispatcher.BeginInvoke(delegate {
                        HideProgress();

                        ShowOkPopup("Error", message, delegate {
                            // On failure the flag is cleared only after the popup is dismissed, so
                            // the button stays inert while the error is shown.
                            m_BlockUi = false;
                        });
                    });
                });
        }

        private void ShowProgress() {
            progressBar.Visibility = Visibility.Visible;
            progressBar.IsIndeterminate = true;
        }

        private void HideProgress() {
            progressBar.Visibility = Visibility.Collapsed;
            progressBar.IsIndeterminate = false;
        }

        private void txtEmail_TextChanged(object sender, TextChangedEventArgs e) {
            AccountViewModel accountViewModel = this.DataContext as AccountViewModel;

            // If the email is the same as we already have we don't need to allow the user
            // to make the fake change request.
            if(txtEmail.Text.Equals(accountViewModel.Email)) {
                btnChange.IsEnabled = false;
            }
            else {
                btnChange.IsEnabled = true;
            }
        }
    }
}
