/*
 * Runs the main pivot page: a conversations tab, a contacts tab, and application bar buttons that
 * change with the selected pivot. The constructor shows a JPEG of the conversation list saved on
 * an earlier run, waits until the view-model core exists, and hides that picture in DoStartup once
 * ViewModelLocator has loaded. After that, each change to the conversation list restarts a
 * two-second timer that renders the list into the same JPEG again, so the next launch starts with
 * a recent picture. OnNavigatedTo runs the EULA gate, credential check and network popups on the
 * first arrival only, restores the pivot index saved by OnNavigatingFrom, and forwards a picture
 * passed as FileId in the query string.
 */
using System;
using System.Threading;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.ViewComponents;
using Fendelix.Phone.ViewModel;
using Fendelix.Phone.Views;
using System.Collections.Specialized;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Collections.Generic;
using System.ComponentModel;
using Fendelix.Phone.Platform;

namespace Fendelix.Phone.Pages
{
    public partial class HomePage2 : PopupPhoneApplicationPage
    {
        /// <summary>
        /// Delays SaveScreenshot: ConvoList_CollectionChanged restarts it and SaveScreenshot stops
        /// it, so a burst of list changes gives one capture, two seconds after the last change.
        /// </summary>
        private DispatcherTimer m_ScreenshotDispatcher;
        /// <summary>
        /// Pivot index restored in OnNavigatedTo; it is 0 when no position is stored.
        /// </summary>
        private int m_LastPos;
        /// <summary>
        /// Set once the FileId query value has been used, so coming back to this page with the same
        /// query string does not forward the picture a second time.
        /// </summary>
        private bool m_UsedPic;
        /// <summary>
        /// True until the first OnNavigatedTo; it gates the EULA, credential and network-event
        /// setup so that setup runs once per page instance.
        /// </summary>
        private bool m_FirstLoad = true;

        private string ConvoListPreviewUri
        {
            get
            {
                // Each theme has its own file, for example "ConvoListPreview-dark.jpg" in the dark
                // theme, so a capture taken under one theme is not shown under the other.
                return String.Format("ConvoListPreview-{0}.jpg", Theming.IsLightTheme ? "light" : "dark");
            }
        }

        public HomePage2()
        {
            var homepageLoad = Timing.BeginMeasure("Homepage Load");
            InitializeComponent();
            Timing.EndMeasure(homepageLoad);

            var fs = new Wp7FileSystem();

            // IgnoreImageCache makes the image decode from the file's bytes instead of reusing a
            // cached image.
            var preview = new BitmapImage();
            preview.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            try
            {
                // Any failure here, such as no preview file existing yet, lands in the empty
                // catch, and the page starts without a preview.
                fs.ReadFromFile(ConvoListPreviewUri, stream => preview.SetSource(stream));

                var previewBitmap = new WriteableBitmap(preview);
                // In the light theme, a capture whose first pixel has all colour channels at zero
                // is not shown; the 0x00FFFFFF mask drops the alpha byte of the ARGB pixel, so
                // only red, green and blue are tested.
                bool ok = true;
                if (Theming.IsLightTheme && (previewBitmap.Pixels[0] & 0x00FFFFFF) == 0)
                    ok = false;

                if (ok)
                    ListPreview.Source = preview;
            } catch(Exception) {}

            // Polls every 50 ms on the constructing thread until the locator has a core, because
            // the DataContext assignment and the ContactsManagerVM subscription below both use
            // ViewModelLocator.MainStatic.
            while (!ViewModelLocator.HasCore)
                Thread.Sleep(50);
            DataContext = ViewModelLocator.MainStatic;

            ComposeIconButton.Text = "compose";
            ComposeIconButton.Click += new EventHandler(ComposeIconButton_Click);

            SettingsIconButton.Text = "settings";
            SettingsIconButton.Click += new EventHandler(SettingsIconButton_Click);

            AddContactIconButton.Text = "add contact";
            AddContactIconButton.Click += new EventHandler(AddContactIconButton_Click);

            SearchContactsIconButton.Text = "search";
            SearchContactsIconButton.Click += new EventHandler(SearchContactsIconButton_Click);

            // Any property change on the contacts manager hides the progress bar, which
            // pivot_SelectionChanged shows while it builds the contact list.
            ViewModelLocator.MainStatic.ContactsManagerVM.PropertyChanged += new PropertyChangedEventHandler(ContactsLoaded);

            // While loading is still in progress, the progress bar shows and DoStartup waits for
            // the OnLoaded event; if loading is already done, it runs at once.
            if (!ViewModelLocator.IsLoaded)
            {
                SetShowProgress(true);
                ViewModelLocator.OnLoaded += DoStartup;
            }
            else
            {
                DoStartup();
            }

            m_ScreenshotDispatcher = new DispatcherTimer();
            m_ScreenshotDispatcher.Interval = TimeSpan.FromSeconds(2);
            m_ScreenshotDispatcher.Tick += (sender, ev) => SaveScreenshot();

            Loaded += (sender, ev) => Timing.Mark("Homepage Loaded");
        }

        private void ConvoList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Stop followed by Start restarts the full two-second interval, so the capture waits
            // until the list has been quiet for two seconds.
            m_ScreenshotDispatcher.Stop();
            m_ScreenshotDispatcher.Start();
        }

        private void DoStartup()
        {
            // Queued on the dispatcher so the UI work runs on the UI thread whichever thread calls
            // DoStartup. The cached preview is hidden so the live list shows, a fresh capture is
            // taken, and only then does the page start reacting to list changes.
            Dispatcher.BeginInvoke(() =>
            {
                SetShowProgress(false);
                SmileyParser.Instance.Setup();
                ListPreview.Visibility = System.Windows.Visibility.Collapsed;
                SaveScreenshot();
                ViewModelLocator.MainStatic.ConvoManagerVM.ConvoList.CollectionChanged += new NotifyCollectionChangedEventHandler(ConvoList_CollectionChanged);
            });
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            ViewModelLocator.OnExit();
            base.OnBackKeyPress(e);
        }

        private void SaveScreenshot()
        {
            // Stopping the timer here also covers direct calls, so a pending tick does not capture
            // again straight afterwards.
            m_ScreenshotDispatcher.Stop();

            Dispatcher.BeginInvoke(() =>
            {
                var listRender = Timing.BeginMeasure("ListRender");
                var fs = new Wp7FileSystem();
                try
                {
                    // Renders ConvoListBox with no transform, then writes it as a JPEG at the
                    // box's Width and Height with quality 100.
                    WriteableBitmap wb = new WriteableBitmap(ConvoListBox, null);
                    fs.WriteToFile(ConvoListPreviewUri, stream => wb.SaveJpeg(stream, (int)ConvoListBox.Width, (int)ConvoListBox.Height, 0, 100));
                }
                catch
                {
                    // If rendering or writing fails, the preview file is deleted, so the next
                    // launch shows no preview instead of a stale or partial one.
                    fs.DeleteFile(ConvoListPreviewUri);
                }
                Timing.EndMeasure(listRender);
            });
        }

        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            base.OnNavigatingFrom(e);

            // Back and other non-New modes store the current pivot index. Forward navigation (New)
            // clears the setting, so the next OnNavigatedTo falls back to pivot 0.
            if (e.NavigationMode != NavigationMode.New)
                FileSystemStorage.SaveSetting(FileSystemStorage.Setting.ConvoScreen_Position, pivot.SelectedIndex);
            else
                FileSystemStorage.SaveSetting(FileSystemStorage.Setting.ConvoScreen_Position, null);
        }

        /// <summary>
        /// Holds the file id of a picture, which is meant to be forwardable to another conversation
        /// </summary>
        public static string PictureId
        {
            get;
            set;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            Timing.Mark("Homepage NavigatedTo");

            SystemTray.IsVisible = true;
            // A black background at opacity 0 keeps the tray visible but fully transparent over
            // the page.
            SystemTray.BackgroundColor = Color.FromArgb(0xFF, 0x00, 0x00, 0x00);
            SystemTray.Opacity = 0;

            var query = NavigationContext.QueryString;

            base.OnNavigatedTo(e);

            // LoadSetting returns an object. The as int? cast gives null both when nothing is
            // stored and when a non-int value is stored, and either case restores pivot 0.
            var savedPos = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.ConvoScreen_Position) as int?;
            m_LastPos = savedPos != null ? savedPos.Value : 0;

            // The first arrival runs the one-time setup below; later arrivals only take a fresh
            // capture of the conversation list.
            if (m_FirstLoad)
            {
                m_FirstLoad = false;

                // Moves an agreement stored in IsolatedStorageSettings under "eulaagreed" into the
                // FileSystemStorage setting and removes the key, so this move happens at most
                // once.
                if (IsolatedStorageSettings.ApplicationSettings.Contains("eulaagreed"))
                {
                    IsolatedStorageSettings.ApplicationSettings.Remove("eulaagreed");
                    FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Application_EulaAccepted, "ok");
                }

                if (FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Application_EulaAccepted) == null)
                {
                    // We don't show the button for the EULA dialog
                    ApplicationBar.IsVisible = false;

                    // The popup stays open until the user agrees. OnAgreed stores the acceptance
                    // and closes the popup. Closed throws if the popup closed without agreement;
                    // otherwise it brings back the application bar.
                    var eula = new EulaPopup();

                    var p = ShowPopup(eula);

                    eula.OnAgreed += delegate
                    {
                        FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Application_EulaAccepted, "ok");
                        p.IsOpen = false;
                    };

                    p.Closed += delegate
                    {
                        if (!eula.Agreed)
                            throw new Exception("EULA not agreed to");
                        ApplicationBar.IsVisible = true;
                    };
                }
                else
                {
                    FileSystemStorage.SaveSetting(Core.Storage.FileSystemStorage.Setting.Application_EulaAccepted, "ok");
                }

                // Without stored credentials, the user goes to /Intro. With credentials, a
                // MessageId from the launch query is copied into App.DoNotNotify.
                if (ViewModelLocator.GetCredentials() == null)
                {
                    // Changing page from here doesn't work for some reason
                    Dispatcher.BeginInvoke(() => NavigationService.Navigate(new Uri("/Intro", UriKind.Relative)));
                }
                else if (NavigationContext.QueryString.ContainsKey("MessageId"))
                {
                    (Application.Current as App).DoNotNotify = NavigationContext.QueryString["MessageId"];
                }

                // Subscribed on the first arrival only, so each network event shows a single popup
                // per page instance. The backoff seconds go straight into the text: 30 gives
                // "...please try again in 30 seconds."
                ViewModelLocator.MainStatic.Core.Network.OnBadVersion += (message, link) => ShowOkPopup(message, link);
                ViewModelLocator.MainStatic.Core.Network.OnRequireBackoff += seconds => ShowOkPopup("Error", "The server is currently inactive, please try again in " + seconds + " seconds.");
            }
            else
                SaveScreenshot();

            pivot.SelectedIndex = m_LastPos;

            // With credentials, a pending profile picture upload is retried; without them, the
            // profile picture cache is deleted.
            if (ViewModelLocator.GetCredentials() != null)
            {
                ProfilePictureHelper.RetryUpload();
            }
            else
            {
                ProfilePictureHelper.DeleteCache();
            }

            // Queued on the dispatcher, so it runs after this method returns. Right after a login,
            // the address-book prompt appears once. After a return from a conversation page, the
            // conversations pivot is selected, and if that conversation got a message the list
            // scrolls to its first item.
            Dispatcher.BeginInvoke(() =>
            {
                var app = Application.Current as App;
                if (app.JustLoggedIn)
                {
                    app.JustLoggedIn = false;
                    ShowAddressBookPopup();
                }
                else if (app.EnteredConvoPage)
                {
                    app.EnteredConvoPage = false;
                    pivot.SelectedIndex = 0;
                    if (app.ConvoGotMessage)
                    {
                        app.ConvoGotMessage = false;
                        ConvoListBox.ScrollIntoView(ConvoListBox.Items[0]);
                    }
                }
            });

            // A FileId query value is stored in PictureId and forwarded now, or from OnLoaded if
            // the locator has not finished loading.
            if (query.ContainsKey("FileId") && !m_UsedPic)
            {
                m_UsedPic = true;
                PictureId = query["FileId"];

                if (!ViewModelLocator.IsLoaded)
                {
                    ViewModelLocator.OnLoaded += ForwardPic;
                }
                else
                {
                    ForwardPic();
                }
            }
        }

        private void ForwardPic()
        {
            // Called either directly from OnNavigatedTo or from ViewModelLocator.OnLoaded; the
            // dispatcher queue runs the navigation on the UI thread in both cases.
            Dispatcher.BeginInvoke(() => ConversationPage.ForwardMessage(null, "", NavigationService, this));
        }

        private void ShowAddressBookPopup()
        {
            ShowYesNoPopup("Find friends on Fendelix", "Use your Address Book to tell you which of your friends already have Fendelix?", "Yes", "No Thanks", delegate
            {
                ViewModelLocator.AccountStatic.UploadFullAddressBook(hits =>
                    {
                        Dispatcher.BeginInvoke(() => ShowOkPopup("Find friends on Fendelix", "Address Book matching finished. You can also add friends to Fendelix manually from the Contacts page."));
                    });
            }, delegate
            {
                ShowYesNoPopup("Are you sure?", "You will have to add each of your friends manually.", "I'm Sure", "Cancel", delegate
                {
                    ViewModelLocator.AccountStatic.UploadEmptyAddressBook();
                }, delegate
                {
                    ShowAddressBookPopup();
                });
            });
        }

        private void SetShowProgress(bool show)
        {
            // Queued on the dispatcher so callbacks off the UI thread can call it. The show flag
            // sets visibility and the indeterminate animation together.
            Dispatcher.BeginInvoke(() =>
            {
                if (show)
                {
                    LoadProgress.IsIndeterminate = true;
                    LoadProgress.IsVisible = true;
                }
                else
                {
                    LoadProgress.IsIndeterminate = false;
                    LoadProgress.IsVisible = false;
                }
            });
        }

        private void ConversationClicked(object sender, System.Windows.Input.GestureEventArgs e)
        {
            Timing.Mark("Convo Clicked");
            var fe = sender as FrameworkElement;
            // Only taps on framework elements go on. The main view model runs ClearCVVM and then
            // PreloadConvo with the conversation's identifier before the page navigates to
            // /Conversation/{id}. The system tray is then hidden.
            if (fe == null)
                return;
            var cvm = fe.DataContext as ConvoViewModel;
            var mvm = DataContext as MainViewModel;
            mvm.ClearCVVM();
            mvm.PreloadConvo(cvm.Identifier);
            NavigationService.Navigate(new Uri(String.Format("/Conversation/{0}", cvm.Identifier), UriKind.Relative));
            SystemTray.IsVisible = false;
        }

        private void OnOpenMenuClick(object sender, RoutedEventArgs e)
        {
            // Opens the conversation without the ClearCVVM and PreloadConvo steps that
            // ConversationClicked runs.
            var cvm = (sender as FrameworkElement).DataContext as ConvoViewModel;
            NavigationService.Navigate(new Uri(String.Format("/Conversation/{0}", cvm.Identifier), UriKind.Relative));
        }

        private void OnLeaveMenuClick(object sender, RoutedEventArgs e)
        {
            var cvm = (sender as FrameworkElement).DataContext as ConvoViewModel;
            // A non-group conversation is left directly through GetGroupVM(null). A group calls
            // LeaveGroup first and leaves the conversation only in its success callback; on
            // failure, the message appears in an ERROR popup.
            if (!cvm.ContactVM.IsGroup)
            {
                ViewModelLocator.MainStatic.GetGroupVM(null).LeaveConversation(cvm.Identifier);
            }
            else
            {
                var group = ViewModelLocator.MainStatic.GetGroupVM(cvm.Identifier);
                group.LeaveGroup(() =>
                {
                    group.LeaveConversation(cvm.Identifier);
                }, s => Dispatcher.BeginInvoke(() => ShowOkPopup("ERROR", s)));
            }
        }

        /** Contact Tab **/

        private void Menu_Delete_Contact_Click(object sender, RoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            var cvm = fe.DataContext as ContactViewModel;
            // The progress bar shows until DeleteContact reports success or failure; on failure,
            // the message also appears in an ERROR popup.
            SetShowProgress(true);
            cvm.DeleteContact(() => SetShowProgress(false), s =>
            {
                SetShowProgress(false);
                Dispatcher.BeginInvoke(() => ShowOkPopup("ERROR", s));
            });
        }

        private void ContactTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var fe = sender as FrameworkElement;
            var cvm = fe.DataContext as ContactViewModel;
            NavigationService.Navigate(new Uri(String.Format("/Profile/{0}", cvm.Identifier), UriKind.Relative));
        }


        private void pivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each pivot swaps the application bar buttons: contacts gets add and search,
            // conversations gets compose and settings, and any other pivot gets none.
            if (e.AddedItems.Contains(ContactPivot))
            {
                // Contact pivot
                ApplicationBar.Buttons.Clear();
                ApplicationBar.Buttons.Add(AddContactIconButton);
                ApplicationBar.Buttons.Add(SearchContactsIconButton);

                // While FirstContacts is true, the contact list is built from the contactList
                // template on the dispatcher and delayed updates are flushed into it.
                // ContactsLoaded hides the progress bar shown here.
                if (ViewModelLocator.MainStatic.ContactsManagerVM.FirstContacts)
                {
                    SetShowProgress(true);
                    Dispatcher.BeginInvoke(() =>
                        {
                            var template = Resources["contactList"];
                            var dataTemplate = template as DataTemplate;
                            ContactPivot.Content = dataTemplate.LoadContent();
                            ViewModelLocator.MainStatic.ContactsManagerVM.FlushDelayedUpdates();
                        });
                }
            }
            else if (e.AddedItems.Contains(ConversationPivot))
            {
                // History pivot
                ApplicationBar.Buttons.Clear();
                ApplicationBar.Buttons.Add(ComposeIconButton);
                ApplicationBar.Buttons.Add(SettingsIconButton);
            }
            else
            {
                ApplicationBar.Buttons.Clear();
            }
        }

        private void ContactsLoaded(object sender, PropertyChangedEventArgs e)
        {
            SetShowProgress(false);
        }

        /** Toolbar button events */

        private void ComposeIconButton_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Compose", UriKind.Relative));
        }

        private void SettingsIconButton_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Settings", UriKind.Relative));
        }

        private void AddContactIconButton_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri(String.Format("/Search"), UriKind.Relative));
        }

        private void SearchContactsIconButton_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri(String.Format("/SearchContacts"), UriKind.Relative));
        }

        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Kept in fields so that pivot_SelectionChanged can add them to ApplicationBar.Buttons and
        /// remove them; the constructor sets their labels and click handlers.
        /// </summary>
        private ApplicationBarIconButton ComposeIconButton = new ApplicationBarIconButton(new Uri("/images/Icons/compose_icon.png", UriKind.Relative));
        private ApplicationBarIconButton SettingsIconButton = new ApplicationBarIconButton(new Uri("/images/Icons/settings_icon.png", UriKind.Relative));
        private ApplicationBarIconButton AddContactIconButton = new ApplicationBarIconButton(new Uri("/images/Icons/add_contact_menu_icon.png", UriKind.Relative));
        private ApplicationBarIconButton SearchContactsIconButton = new ApplicationBarIconButton(new Uri("/images/Icons/search_menu_icon.png", UriKind.Relative));
    }
}
