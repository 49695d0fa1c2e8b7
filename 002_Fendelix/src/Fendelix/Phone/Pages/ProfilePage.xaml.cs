/*
 * Shows a contact's profile and offers the action that fits the contact's state: unblock, add to
 * the roster, or start a conversation. OnNavigatedTo binds the page to the contact view model
 * found from the "Jid" query value and reads an optional backtrack count. UpdateOptions then
 * decides which buttons are visible. The add and unblock actions call asynchronous view-model
 * methods, and their success and error callbacks go back through the Dispatcher to refresh the
 * options and hide the progress bar. Starting a conversation preloads it and navigates on, passing
 * along the backtrack count plus one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Fendelix.Phone.Core;
using Fendelix.Phone.ViewModel;
using Fendelix.Phone.Views;
using Microsoft.Phone.Controls;
using GalaSoft.MvvmLight.Threading;

namespace Fendelix.Phone.Pages
{
    public partial class ProfilePage : PopupPhoneApplicationPage
    {
        public ProfilePage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The "Jid" key must be present, because the dictionary indexer throws when it is
            // missing. Every handler below casts DataContext to ContactViewModel, so this lookup
            // sets the state they all rely on.
            string jid = this.NavigationContext.QueryString["Jid"];
            this.DataContext = ViewModelLocator.MainStatic.ContactsManagerVM.GetContactViewModel(jid);

            if (this.NavigationContext.QueryString.ContainsKey("BacktrackOnNewConvo"))
            {
                try
                {
                    // A value that does not parse is ignored, and m_Backtrack keeps what it held,
                    // which is 0 on a fresh page.
                    m_Backtrack = int.Parse(this.NavigationContext.QueryString["BacktrackOnNewConvo"]);
                } catch (Exception){}
            }

            this.UpdateOptions();
        }

        private void UpdateOptions()
        {
            // All three items are collapsed first, so a later call after a state change never
            // leaves an earlier choice visible. Blocked takes priority: a blocked contact gets
            // only Unblock, a contact outside the roster gets Add and Start, and a roster contact
            // gets Start only.
            this.UnblockItem.Visibility = Visibility.Collapsed;
            this.AddContact.Visibility = Visibility.Collapsed;
            this.StartConvo.Visibility = Visibility.Collapsed;

            ContactViewModel contact = this.DataContext as ContactViewModel;
            if (contact.IsBlocked)
            {
                this.UnblockItem.Visibility = Visibility.Visible;
            }
            else if (!contact.IsInRoster)
            {
                this.AddContact.Visibility = Visibility.Visible;
                this.StartConvo.Visibility = Visibility.Visible;
            }
            else
            {
                this.StartConvo.Visibility = Visibility.Visible;
            }
        }

        private void AddContact_Click(object sender, RoutedEventArgs e)
        {
            ContactViewModel contactvm = this.DataContext as ContactViewModel;
            this.ShowProgress(true);
            // The callbacks may arrive off the UI thread, so both move onto the Dispatcher before
            // touching controls. On success UpdateOptions runs again, which hides Add once the
            // contact is in the roster.
            contactvm.BeFriend(
                () =>
                {
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        this.UpdateOptions();
                        this.ShowProgress(false);
                    });
                },
                (string s) =>
                {
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        this.ShowOkPopup("Error", s);
                        this.ShowProgress(false);
                    });
                });
        }

        private void NewMessageTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            ContactViewModel cvm = this.DataContext as ContactViewModel;
            // This is one more than the incoming count, so with BacktrackOnNewConvo=2 the page
            // sets 3.
            this.BacktrackOnNavigate = 1 + m_Backtrack;

            // Clearing first and then preloading by Identifier gets the conversation ready before
            // the navigation below opens it.
            ViewModelLocator.MainStatic.ClearCVVM();
            ViewModelLocator.MainStatic.PreloadConvo(cvm.Identifier);
            this.NavigationService.Navigate(new Uri(string.Format("/Conversation/{0}", cvm.Identifier), UriKind.Relative));
        }

        private void AddContactTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            ContactViewModel contactvm = this.DataContext as ContactViewModel;
            this.ShowProgress(true);
            contactvm.BeFriend(
                () =>
                {
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        this.UpdateOptions();
                        this.ShowProgress(false);
                    });
                },
                (string s) =>
                {
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        this.ShowOkPopup("Error", s);
                        this.ShowProgress(false);
                    });
                });
            
        }

        private void ProfilePicTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            ContactViewModel contactvm = this.DataContext as ContactViewModel;
            // Without a display picture, the tap does nothing.
            if (contactvm.IsDisplayPicSet)
            {
                this.NavigationService.Navigate(new Uri(string.Format("/ProfilePic/other/{0}",
                                contactvm.Identifier), UriKind.Relative));
            }
        }

        private void ShowProgress(bool progress)
        {
            if (progress)
            {
                // CheckBeginInvokeOnUI runs the change directly when already on the UI thread and
                // queues it there otherwise, so callers on any thread can use this method.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    this.ProgressBar.IsIndeterminate = true;
                    this.ProgressBar.Visibility = Visibility.Visible;
                });
            }
            else
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    this.ProgressBar.IsIndeterminate = false;
                    this.ProgressBar.Visibility = Visibility.Collapsed;
                });
            }
        }

        /// <summary>
        /// Set while an unblock prompt or request is pending, so repeated taps are ignored. Every
        /// exit path of UnblockTap clears it.
        /// </summary>
        private bool m_BlockUi = false;

        /// <summary>
        /// Backtrack count read from the query string in OnNavigatedTo and used by NewMessageTap.
        /// </summary>
        private int m_Backtrack;

        private void UnblockTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (m_BlockUi)
                return;

            m_BlockUi = true;
            ContactViewModel contact = this.DataContext as ContactViewModel;

            // The progress bar shows while the yes/no prompt is open, not only while the request
            // runs.
            this.ShowProgress(true);
            this.ShowYesNoPopup(string.Format("Are you sure you want to unblock {0}?", contact.DisplayName),
                                string.Format("You will receive messages from {0}.", contact.FirstName),
                                "unblock", "cancel",
            new Action(() =>
                {
                    contact.UnblockContact(() =>
                        {
                            this.Dispatcher.BeginInvoke(() =>
                                {
                                    this.UpdateOptions();
                                    m_BlockUi = false;
                                    this.ShowProgress(false);
                                });
                        },
                        (string s) =>
                        {
                            this.Dispatcher.BeginInvoke(() =>
                                {
                                    // On failure, the flag and the progress bar reset only after
                                    // the user dismisses the error popup, so no new unblock can
                                    // start behind it.
                                    this.ShowOkPopup("Error", s, () =>
                                        {
                                            m_BlockUi = false;
                                            this.ShowProgress(false);

                                        });
                                });
                        });
                }),
            new Action(() =>
                {
                    // Cancel path: release the guard and hide progress without calling the view
                    // model.
                    m_BlockUi = false;
                    this.ShowProgress(false);
                }));
        }
    }
}
