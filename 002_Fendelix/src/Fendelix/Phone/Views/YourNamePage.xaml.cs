/*
 * Lets the user change the account's first and last name. The change button is enabled only while
 * either box differs from the AccountViewModel in DataContext. Tapping it checks that both names
 * are non-blank, then calls ChangeName with a progress bar shown and m_BlockUi set against repeat
 * taps. It goes back on success, shows the error on failure, and goes straight back if nothing
 * changed.
 */
using System;
using Microsoft.Phone.Shell;
using System.Windows.Controls;
using System.Windows.Navigation;
using Fendelix.Phone.ViewModel;

namespace Fendelix.Phone.Views
{
    public partial class YourNamePage : PopupPhoneApplicationPage
    {
        private ApplicationBarIconButton btnChange;

        public YourNamePage()
        {
            InitializeComponent();
            txtFirstName.TextChanged += (txtFirstName_TextChanged);
        }

        private void txtFirstName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Typing a space in the first name moves focus to the last name and removes the space,
            // so typing "ab " leaves "ab". Setting Text raises TextChanged again, and that second
            // pass finds no space.
            if (txtFirstName.Text.IndexOf(" ") >= 0)
            {
                txtLastName.Focus();
            }
                
            txtFirstName.Text = txtFirstName.Text.Replace(" ", "");
        }
        
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // btnChange is set only here, so the enable handlers below depend on the page having
            // been navigated to first.
            btnChange = ApplicationBar.Buttons[0] as ApplicationBarIconButton;
        }
        
        private void btnChange_Click(object sender, EventArgs e)
        {
            if (m_BlockUi)
                return;
            var avm = DataContext as AccountViewModel;
            // The blank checks trim the text, but the compared and sent values are untrimmed, so "
            // x" passes and is sent with its leading space.
            if (string.IsNullOrEmpty(txtFirstName.Text.Trim()))
            {
                ShowOkPopup("Error", "You must have a first name", () => { m_BlockUi = false; });
            }
            else if (string.IsNullOrEmpty(txtLastName.Text.Trim()))
            {
                ShowOkPopup("Error", "You must have a last name", () => { m_BlockUi = false; });
            }
            else if (!(avm.FirstName.Equals(txtFirstName.Text) && avm.LastName.Equals(txtLastName.Text)))
            {
                // Reached only when at least one name differs. m_BlockUi stays set until success,
                // or until the error popup is dismissed.
                m_BlockUi = true;
                ShowProgress();
                avm.ChangeName(txtFirstName.Text, txtLastName.Text, () => Dispatcher.BeginInvoke(() =>
                                 {
                                     m_BlockUi = false;
                                     HideProgress();
                                     NavigationService.GoBack();
                                 }), s => Dispatcher.BeginInvoke(() =>
                                                                 {
                                                                     HideProgress();
                                                                     ShowOkPopup("Error", s, () => { m_BlockUi = false; });
                                                                 }));
            }
            else
                NavigationService.GoBack();
        }

        private void ShowProgress()
        {
            progressBar.Visibility = System.Windows.Visibility.Visible;
            progressBar.IsIndeterminate = true;
        }

        private void HideProgress()
        {
            progressBar.Visibility = System.Windows.Visibility.Collapsed;
            progressBar.IsIndeterminate = false;
        }
        
        /// <summary>
        /// True while a name change is in progress or its error popup is open; btnChange_Click
        /// returns at once while it is set.
        /// </summary>
        private bool m_BlockUi = false;

        
        private void txtFirstName_TextChanged_1(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var avm = DataContext as AccountViewModel;
            // Both text-changed handlers apply the same test, so the button follows whichever box
            // was edited last.
            if (txtFirstName.Text.Equals(avm.FirstName) && txtLastName.Text.Equals(avm.LastName))
                btnChange.IsEnabled = false;
            else
                btnChange.IsEnabled = true;
        }

        private void txtLastName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var avm = DataContext as AccountViewModel;
            if (txtFirstName.Text.Equals(avm.FirstName) && txtLastName.Text.Equals(avm.LastName))
                btnChange.IsEnabled = false;
            else
                btnChange.IsEnabled = true;
        }
    }
}
