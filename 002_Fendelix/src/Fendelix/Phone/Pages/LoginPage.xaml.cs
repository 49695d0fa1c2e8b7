/*
 * Login page that disables its inputs, shows an indeterminate progress bar and asks the
 * LoginViewModel to log in when the app-bar button is clicked. It listens for the view model's
 * success and failure events only while the page is shown. After success it waits for a contacts
 * update, or for a 10 s fallback timer, before finishing. A 120 s timer instead shows an error and
 * clears the saved Credentials_Jid setting. Finishing runs once, guarded by an interlocked flag;
 * it then marks the app as just logged in and leaves the page through the back stack.
 */
using System;
using System.Threading;
using System.Windows;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.Platform;
using Fendelix.Phone.ViewModel;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Fendelix.Phone.Views;

namespace Fendelix.Phone.Pages
{
    public partial class LoginPage : Fendelix.Phone.Views.PopupPhoneApplicationPage
    {
        /// <summary>
        /// Created when the field is initialised and added to the application bar in the
        /// constructor; it is enabled and disabled together with the two text boxes.
        /// </summary>
        ApplicationBarIconButton btnLogin = new ApplicationBarIconButton(new Uri("/images/Done.png", UriKind.Relative));

        private Timer m_Timer;
        /// <summary>
        /// The 10 s fallback timer. It is kept here so that it is not collected before it fires.
        /// </summary>
        private Timer m_FallbackTimer;
        /// <summary>
        /// Holds 0 until LoginComplete first runs and 1 after that. Interlocked.Exchange lets only
        /// the first caller, either the contacts event or the fallback timer on any thread, run the
        /// completion.
        /// </summary>
        private int m_LoginComplete;

        public LoginPage()
        {
            InitializeComponent();

            btnLogin.Text = "login";
            btnLogin.Click += btnLogin_Click;
            ApplicationBar.Buttons.Add(btnLogin);

            Loaded += MainPageLoaded;
        }

        bool m_First = true;
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            var vm = DataContext as LoginViewModel;
            // The handlers are attached here and detached in OnNavigatedFrom, so the view model
            // calls into this page only while it is shown and each += is paired with a -=.
            vm.OnLoggedIn += OnLoggedIn;
            vm.OnLoginFailed += OnLoginFailed;

            if (m_First)
            {
                m_First = false;
            }
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            var vm = DataContext as LoginViewModel;
            vm.OnLoggedIn -= OnLoggedIn;
            vm.OnLoginFailed -= OnLoginFailed;
        }

        private void OnLoggedIn()
        {
            // The timer is created only while m_Timer is null. Its callback runs on a thread-pool
            // thread, so the popup is marshalled to the UI thread. The popup's completion is
            // dispatched again before the credentials setting is cleared and input is re-enabled.
            if (m_Timer == null)
                m_Timer = new Timer((e) =>
                                    {
                                        Dispatcher.BeginInvoke(() =>
                                                               {
                                                                   ShowOkPopup("Error", "Log in failed because it is taking too long to retrieve contacts, please check your connection and try again.",()=>Dispatcher.BeginInvoke(()=>
                                                                                                                                                                                                                     {
                                                                                                                                                                                                                         FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Credentials_Jid, null);
                                                                                                                                                                                                                         EnableUI();
                                                                                                                                                                                                                         SetShowProgress(false);
                                                                                                                                                                                                                     }));
                                                               });
                                    }, null, 120000, Timeout.Infinite);

            ViewModelLocator.MainStatic.Core.Contacts.OnContactsUpdated += LoginComplete;
            // This 10000 ms timer is kept in a field so that it is not collected before it fires.
            // It fires LoginComplete even if no contacts update arrives. Because it fires well
            // before the 120000 ms timeout, m_Timer is normally cancelled first.
            m_FallbackTimer = new Timer(ctx=> {LoginComplete();}, null, 10000, Timeout.Infinite);
        }

        void LoginComplete()
        {
            // Exchange returns the previous value, so 0 means this call is the first and later
            // calls do nothing.
            if (Interlocked.Exchange(ref m_LoginComplete, 1) == 0)
            {
                if (m_Timer != null)
                {
                    // The 120 s timer is stopped and disposed so its error popup cannot appear
                    // after a successful login.
                    m_Timer.Change(Timeout.Infinite, Timeout.Infinite);
                    m_Timer.Dispose();
                    m_Timer = null;
                }

                // The UI work goes through the dispatcher because LoginComplete can be called from
                // a timer thread or from the contacts event.
                Dispatcher.BeginInvoke(() =>
                    {
                        EnableUI();
                        SetShowProgress(false);
                        var app = Application.Current as App;
                        app.JustLoggedIn = true;
                       
                        // RemoveBackEntry drops the newest back-stack entry, so GoBack then
                        // returns two pages, skipping the page that opened this one.
                        NavigationService.RemoveBackEntry();
                        NavigationService.GoBack();
                    });

                // Unsubscribing stops later contact updates from calling LoginComplete again, even
                // though the flag already makes such calls do nothing.
                ViewModelLocator.MainStatic.Core.Contacts.OnContactsUpdated -= LoginComplete;
            }
        }

        void OnLoginFailed(string message)
        {
            // The failure event may arrive off the UI thread, so the controls are re-enabled and
            // the message is shown through the dispatcher.
            Dispatcher.BeginInvoke(() =>
                {
                    EnableUI();
                    SetShowProgress(false);
                    ShowOkPopup("Error", message);
                });
        }

        void btnLogin_Click(object sender, EventArgs e)
        {
            var vm = DataContext as LoginViewModel;

            DisableUI();
            SetShowProgress(true);

            vm.ClickLogin();
        }

        private void EnableUI()
        {
            btnLogin.IsEnabled = true;
            txtPassword.IsEnabled = true;
            txtUserOrEmail.IsEnabled = true;   
        }

        private void DisableUI()
        {
            btnLogin.IsEnabled = false;
            txtPassword.IsEnabled = false;
            txtUserOrEmail.IsEnabled = false;
        }

        /// <summary>
        /// Visibility and the indeterminate animation are switched together, so a hidden bar does
        /// not keep animating.
        /// </summary>
        private void SetShowProgress(bool show)
        {
            if (show)
            {
                LoginProgress.IsVisible = true;
                LoginProgress.IsIndeterminate = true;
            }
            else
            {
                LoginProgress.IsVisible = false;
                LoginProgress.IsIndeterminate = false;
            }
        }

        private void SendLogger_Click(object sender, RoutedEventArgs e)
        {
            var c = ViewModelLocator.MainStatic;
        }

        private void HyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            WebBrowserTask browser = new WebBrowserTask { Uri = new Uri("https://service.example/p") };
            browser.Show();
        }

        private void MainPageLoaded(object sender, RoutedEventArgs e)
        {
            return;
        }
    }
}
