/*
 * Page for resending the account's confirmation email. On arrival it clears the application bar
 * buttons if the email is already confirmed. A click starts one resend request through the view
 * model and shows a progress bar, then reports the outcome in a popup. Both callbacks do their UI
 * work on the page's dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System.Windows.Navigation;
using Fendelix.Phone.ViewModel;

namespace Fendelix.Phone.Views
{
    public partial class ConfirmEmailPage : PopupPhoneApplicationPage
    {
        /// <summary>
        /// True while a resend request is outstanding. It is set before the call and cleared in
        /// either callback, so extra taps in between are ignored.
        /// </summary>
        private bool m_BlockUi;

        public ConfirmEmailPage()
        {
            InitializeComponent();

        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Once the email is confirmed there is nothing to resend, so every application bar
            // button is removed.
            if (ViewModelLocator.AccountStatic.EmailConfirmed)
            {
                ApplicationBar.Buttons.Clear();
            }
        }

        void btnConfirm_Click(object sender, EventArgs e)
        {
            if (m_BlockUi)
            {
                return;
            }

            AccountViewModel accountvm = DataContext as AccountViewModel;

            m_BlockUi = true;
            ShowProgress();

            accountvm.ResendEmailConfirmation(
                () =>
                {
                    // The UI updates are queued onto the dispatcher, whatever thread the view
                    // model invokes the callback on.
                    Dispatcher.BeginInvoke(() =>
                    {
                        m_BlockUi = false;

                        HideProgress();
                        ShowOkPopup("Email Sent", "You should receive the confirmation email shortly.",
                            () =>
                            {
                                // Going back waits until the user dismisses the success popup.
                                Dispatcher.BeginInvoke(() =>
                                {
                                    NavigationService.GoBack();
                                });
                            });
                    });
                },
                (s) => 
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        // The flag is cleared on failure too, so the user can try again from this
                        // page.
                        m_BlockUi = false;

                        HideProgress();
                        ShowOkPopup("Error", s);
                    });
                });
        }

        /// <summary>
        /// Visibility and the indeterminate animation are toggled together here and in
        /// HideProgress.
        /// </summary>
        private void ShowProgress()
        {
            progressBar.Visibility = Visibility.Visible;
            progressBar.IsIndeterminate = true;
        }
        private void HideProgress()
        {
            progressBar.Visibility = Visibility.Collapsed;
            progressBar.IsIndeterminate = false;
        }
    }
}
