/*
 * Drives the new-account registration page. It debounces checks of the typed username through the
 * view model and shows the result beside the field, moves focus from first to last name when a
 * space is typed, and sends the register button through the view model. Handlers for the view
 * model's registered, failed and uniqueness events are attached in OnNavigatedTo and detached in
 * OnNavigatedFrom, so results arrive only while the page is shown. Timer callbacks and view-model
 * events reach the UI through Dispatcher.BeginInvoke. After a successful registration the page
 * waits for a contacts update, or at most 10 seconds, then leaves without a way back to the login
 * page.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Devices;
using Microsoft.Phone.Shell;
using System.Threading;
using Microsoft.Phone.Tasks;

using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.Views;
using Fendelix.Phone.ViewModel;
using Fendelix.Phone.ViewComponents;

namespace Fendelix.Phone.Pages
{
    public partial class NewAccountPage : PopupPhoneApplicationPage
    {
        private const string STATUS_NONE = " ";

        /// <summary>
        /// Holds the single pending one-shot timer for the username check; each new check disposes
        /// the previous one, so only the most recent text gets checked.
        /// </summary>
        public Timer m_DelayedUsernameUniquenessCheck;
        public Timer m_DelayedEmailUniquenessCheck;

        /// <summary>
        /// True only while the first-name box has focus, so the space-to-next-field rule applies
        /// only to typing there.
        /// </summary>
        private bool m_EnforceFirstName = false;
        private Brush m_WatermarkBrush = new SolidColorBrush(Colors.DarkGray);

        private string m_Username;

        /// <summary>
        /// Cleared while a registration is in progress; ProfilePicTap reads it to ignore taps on
        /// the picture meanwhile.
        /// </summary>
        bool m_UiEnabled = true;
        /// <summary>
        /// Set once the leave-page work has been queued, so the contacts event and the fallback
        /// timer cannot both navigate.
        /// </summary>
        bool m_RegistrationComplete;

        ApplicationBarIconButton btnRegister = new ApplicationBarIconButton(new Uri("/images/Done.png", UriKind.RelativeOrAbsolute));

        public NewAccountPage()
        {
            InitializeComponent();

            btnRegister.Text = "register";
            btnRegister.Click += new EventHandler(btnRegister_Click); 
            ApplicationBar.Buttons.Add(btnRegister);

            txtFirstName.GotFocus += (s, e) => { m_EnforceFirstName = true; };
            txtFirstName.LostFocus += (s, e) => { m_EnforceFirstName = false; };
        }

        /// <summary>
        /// Work is marshalled to the UI thread before touching controls. A result is shown only if
        /// its username still matches the textbox, so a late answer for "bob" is ignored once the
        /// user has typed "bobby"; the spinner is hidden in every case, including the null error
        /// case.
        /// </summary>
        private void OnUsernameUniquenessChecked(string username, bool isUnique)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // If null, then there was an error checking. Either a connectivity issue to username doesn't meet display requirements (such as length or allowed characters).
                if (username == null)
                    UpdateCheckAvailability(STATUS_NONE);
                else if (username.Equals(txtUsername.Text))
                {
                    if (isUnique)
                        UpdateCheckAvailability("Available");
                    else
                        UpdateCheckAvailability("Not available");
                }

                SetShowCheckAvailabilityProgressBar(false);
            });
        }

        private void txtFirstName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Rudimentary replace space with next field (Last Name) when first name is being edited.
            if (m_EnforceFirstName && txtFirstName.Text.Contains(' '))
            {
                // Setting Text raises TextChanged again, but the text no longer holds a space, so
                // the handler stops there; moving focus fires LostFocus and clears
                // m_EnforceFirstName. Example: typing "Ann " leaves "Ann" and puts the caret in
                // the last-name box.
                txtFirstName.Text = txtFirstName.Text.Replace(" ", "");
                txtLastName.Focus();
            }
        }

        public void UpdateCheckAvailability(string status)
        {
            // Posted through the dispatcher so it can be called from timer threads as well as the
            // UI thread.
            Dispatcher.BeginInvoke(() => checkAvailability.Text = status);
        }

        private void txtUsername_TextChanged(object sender, TextChangedEventArgs e)
        {
            var vm = DataContext as LoginViewModel;

            // Any edit clears the previous result at once, before the debounced check may set a
            // new one.
            UpdateCheckAvailability(STATUS_NONE);

            // Don't execute the check whilst the textbox has watermark
            if (m_WatermarkBrush.Equals(txtUsername.Foreground))
                return;

            // Stored before the format check, so a timer started for earlier valid text sees this
            // text even when it is invalid; an invalid edit does not cancel that timer, and its
            // callback then clears the status instead of checking.
            m_Username = txtUsername.Text;

            if (FormatHelper.CheckUsername(m_Username) == FormatHelper.UsernameError.Ok)
            {
                // Debounce: each valid edit replaces the timer, and with a 1000 ms due time and no
                // period only a one-second pause after the last valid edit triggers a check.
                // Typing "a", "al", "ali" quickly yields one check for "ali".
                if (m_DelayedUsernameUniquenessCheck != null)
                {
                    // Cancel any callbacks already pending execution
                    m_DelayedUsernameUniquenessCheck.Change(Timeout.Infinite, Timeout.Infinite);
                    m_DelayedUsernameUniquenessCheck.Dispose();
                    m_DelayedUsernameUniquenessCheck = null;
                }

                // Delay execution until it will appear on screen (Dispatcher)
                m_DelayedUsernameUniquenessCheck = new Timer((state) =>
                {
                    // Check this callback is executed for current username and not a previous username string
                    if (FormatHelper.CheckUsername(m_Username) == FormatHelper.UsernameError.Ok)
                    {
                        vm.CheckUsernameUniqueness(m_Username);
                        // Both status calls dispatch to the UI thread themselves, which is why
                        // they can run inside this thread-pool callback.
                        UpdateCheckAvailability("Checking");
                        SetShowCheckAvailabilityProgressBar(true);
                    }
                    else
                        UpdateCheckAvailability(STATUS_NONE);
                }, null, 1000, Timeout.Infinite);
            }
            else
                UpdateCheckAvailability(STATUS_NONE);
        }

        /// <summary>
        /// On every arrival, including a return from another page, the username check is restarted
        /// for the last stored name, because its result event was detached while away. The three
        /// view-model handlers are attached here, matching the removals in OnNavigatedFrom, so
        /// repeated visits do not stack duplicate subscriptions.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            var vm = DataContext as LoginViewModel;
            // Check username and if no, then update status appropriately
            if (FormatHelper.CheckUsername(m_Username) == FormatHelper.UsernameError.Ok)
            {
                if (m_DelayedUsernameUniquenessCheck != null)
                {
                    // Cancel any callbacks already pending execution
                    m_DelayedUsernameUniquenessCheck.Change(Timeout.Infinite, Timeout.Infinite);
                    m_DelayedUsernameUniquenessCheck.Dispose();
                    m_DelayedUsernameUniquenessCheck = null;
                }

                // Delay execution until it will appear on screen (Dispatcher)
                m_DelayedUsernameUniquenessCheck = new Timer((state) =>
                {
                    // Check this callback is executed for current username and not a previous username string
                    if (FormatHelper.CheckUsername(m_Username) == FormatHelper.UsernameError.Ok)
                    {
                        vm.CheckUsernameUniqueness(m_Username);
                        UpdateCheckAvailability("Checking");
                        SetShowCheckAvailabilityProgressBar(true);
                    }
                    else
                        UpdateCheckAvailability(STATUS_NONE);
                }, null, 1000, Timeout.Infinite);
            }
            else
                UpdateCheckAvailability(STATUS_NONE);

            vm.OnRegistered += new LoginViewModel.Registered(OnRegistered);
            vm.OnRegisterFailed += new LoginViewModel.RegisterFailed(OnRegisterFailed);
            vm.OnUsernameUniquenessChecked += new LoginViewModel.UsernameUniquenessChecked(OnUsernameUniquenessChecked);

            Dispatcher.BeginInvoke(() =>
                {
                    // Shows a previously cached profile picture again, if one exists.
                    var cachedImage = ProfilePictureHelper.GetCachedImage();
                    if (cachedImage != null)
                        ProfilePic.Source = cachedImage;
                });
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            // The cached picture is deleted when leaving by the back key, so OnNavigatedTo will
            // not show it on a later visit.
            ProfilePictureHelper.DeleteCache();

            base.OnBackKeyPress(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            LoginViewModel vm = DataContext as LoginViewModel;
            // Removing with new delegate instances works because delegates with the same target
            // and method compare equal.
            vm.OnRegistered -= new LoginViewModel.Registered(OnRegistered);
            vm.OnRegisterFailed -= new LoginViewModel.RegisterFailed(OnRegisterFailed);
            vm.OnUsernameUniquenessChecked -= new LoginViewModel.UsernameUniquenessChecked(OnUsernameUniquenessChecked);
        }

        /// <summary>
        /// Registration has succeeded at this point; the page leaves when the contacts list reports
        /// an update or after 10,000 ms, whichever happens first.
        /// </summary>
        private void OnRegistered()
        {
            // wait for contacts to get refreshed
            ViewModelLocator.MainStatic.Core.Contacts.OnContactsUpdated += new System.Action(this.RegistrationComplete);

            // Worst case scenario; if (at some point in the future) contacts fail to update in an acceptable time,
            // then since registration was a success by this point, manually enable UI and navigate away from the app
            new Timer(delegate(Object ctx) {
                RegistrationComplete();
            }, null, 10000, Timeout.Infinite);
        }

        private void RegistrationComplete()
        {
            // The flag lets the first caller do the work; a second call, from the timer or a later
            // contacts update, only unsubscribes.
            if (!m_RegistrationComplete)
            {
                m_RegistrationComplete = true;

                Dispatcher.BeginInvoke(() =>
                {
                    EnableUI();
                    SetShowProgressBar(false);

                    (App.Current as App).JustLoggedIn = true;

                    // Remove back path to login page, so once registering is complete, it is not possible to navigate back to login page
                    NavigationService.RemoveBackEntry();
                    NavigationService.GoBack();
                });
            }

            // Runs on every call so the handler is detached even when the flag was already set.
            ViewModelLocator.MainStatic.Core.Contacts.OnContactsUpdated -= new System.Action(this.RegistrationComplete);
        }

        /// <summary>
        /// Re-enables the form, focuses the field matching error (other values leave focus
        /// unchanged) and shows message in a popup.
        /// </summary>
        private void OnRegisterFailed(string message, RegistrationError error, bool cancel)
        {
            Dispatcher.BeginInvoke(() =>
            {
                EnableUI();
                SetShowProgressBar(false);

                switch (error)
                {
                    case RegistrationError.Email:
                        txtEmail.Focus();
                        break;

                    case RegistrationError.FirstName:
                        txtFirstName.Focus();
                        break;

                    case RegistrationError.LastName:
                        txtLastName.Focus();
                        break;

                    case RegistrationError.Password:
                        txtPassword.Focus();
                        break;

                    case RegistrationError.Username:
                        txtUsername.Focus();
                        break;
                }

                ShowOkPopup("Error", message);
            });
        }

        #region Registration controller

        void btnRegister_Click(object sender, EventArgs e)
        {
            LoginViewModel vm = DataContext as LoginViewModel;
            
            // The form is locked before the request so it cannot be submitted twice; only
            // OnRegisterFailed or RegistrationComplete unlock it.
            DisableUI();
            SetShowProgressBar(true);
            
            vm.ClickRegister();
        }
        #endregion

        #region UI

        private void DisableUI()
        {
            m_UiEnabled = false;

            btnRegister.IsEnabled = false;

            txtFirstName.IsEnabled = false;
            txtLastName.IsEnabled = false;
            txtUsername.IsEnabled = false;
            txtEmail.IsEnabled = false;
            txtPassword.IsEnabled = false;
            txtConfirmPassword.IsEnabled = false;
            txtPhone.IsEnabled = false;
        }

        private void EnableUI()
        {
            m_UiEnabled = true;

            btnRegister.IsEnabled = true;

            txtFirstName.IsEnabled = true;
            txtLastName.IsEnabled = true;
            txtUsername.IsEnabled = true;
            txtEmail.IsEnabled = true;
            txtPassword.IsEnabled = true;
            txtConfirmPassword.IsEnabled = true;
            txtPhone.IsEnabled = true;
        }

        /// <summary>
        /// Unlike SetShowCheckAvailabilityProgressBar it does not dispatch, because each caller
        /// already runs on the UI thread.
        /// </summary>
        private void SetShowProgressBar(bool show)
        {
            if (show)
            {
                registerProgress1.IsVisible = true;
                registerProgress1.IsIndeterminate = true;
            }
            else
            {
                registerProgress1.IsVisible = false;
                registerProgress1.IsIndeterminate = false;
            }
        }

        /// <summary>
        /// Dispatches because it is called from the username timer callback and from view-model
        /// events.
        /// </summary>
        private void SetShowCheckAvailabilityProgressBar(bool show)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (show)
                {
                    CheckAvailabilityProgress.Visibility = Visibility.Visible;
                    CheckAvailabilityProgress.IsIndeterminate = true;
                }
                else
                {
                    CheckAvailabilityProgress.Visibility = Visibility.Collapsed;
                    CheckAvailabilityProgress.IsIndeterminate = false;
                }
            });
        }

        private void ProfilePicTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Taps are ignored while DisableUI is in effect.
            if (m_UiEnabled)
            {
                ProfilePictureHelper.TakePicture(NavigationService);
            }
        }

        #endregion
    }
}
