using System;
using System.Diagnostics;
using System.Resources;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Fendelix.Phone.ViewModel;
using Fendelix.Phone.Core.Storage;
using System.Threading;
using System.IO.IsolatedStorage;
using System.IO;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Windows.Navigation;
using Fendelix.Phone.Platform;
using Fendelix.Phone.Core.Datatypes;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework;
using GalaSoft.MvvmLight.Threading;
using Fendelix.Phone.Core.Helpers;

namespace Fendelix.Phone
{
    public partial class App : Application
    {
        public PhoneApplicationFrame RootFrame { get; private set; }
        public bool JustLoggedIn { get; set; }
        public bool EnteredConvoPage { get; set; }
        public bool ConvoGotMessage { get; set; }
        public string DoNotNotify { get; set; }
        public Dictionary<string, string> SavedConvoText { get; private set; }

        private SoundEffect m_SoundEffect = null;

        private bool phoneApplicationInitialized = false;

        /**
         * Constructor for the Application object.
         */
        public App()
        {
            Timing.Start();

            Timing.onTimingFinished += (TimingResult[] results) =>
            {
                var fs = new Wp7FileSystem();
                // The file name carries the UTC file time, so each run writes a separate log. Each
                // line holds "!" for markers, then id, thread, start, duration and name, separated
                // by tabs.
                fs.WriteToFile(String.Format("timing-{0}.log", DateTime.Now.ToFileTimeUtc()), (stream) =>
                    {
                        foreach (var result in results)
                        {
                            var text = String.Format("{0}{1}\t{2}\t{3}\t{4}\t{5}",
                                result.IsMarker ? "!" : "",
                                result.Id, result.ThreadName, result.StartTime, result.Duration, result.Name);
                            var bytes = Encoding.UTF8.GetBytes(text + "\n");
                            stream.Write(bytes, 0, bytes.Length);
                        }
                        stream.Flush();
                    }
                );
            };
            
            // Global handler for uncaught exceptions.
            UnhandledException += Application_UnhandledException;

            // Dictionary of text in text boxes when exiting convo to be saved later
            SavedConvoText = new Dictionary<string, string>();

            StringResources.Culture = Thread.CurrentThread.CurrentCulture;

            // Standard Silverlight initialization. Once complete, the standard Silverlight events are
            // raised and event handlers are expected to call InitializeComponent and InitializePhoneApplication.
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();

            // Watch for a logout
            ViewModelLocator.OnReset += delegate()
            {
                DispatcherHelper.CheckBeginInvokeOnUI(delegate()
                {
                    MessageBox.Show("You have been logged out of Fendelix, please restart the app and login again.", "Please Restart", MessageBoxButton.OK);
                    // Thrown on purpose after the message box. Application_UnhandledException
                    // recognises the message "Exit", skips the crash log and leaves the exception
                    // unhandled, so the app ends. Both strings must stay identical.
                    throw new Exception("Exit");
                });
            };

            ViewModelLocator.OnNewMessage += delegate(Message msg, bool notify)
            {
                if (notify)
                {
                    NotifyOnNewMessage(msg);
                }
            };
        }

        public int shift(int n, int by)
        {
            // For by from 1 to 31 and non-negative n, this rotates n left within 32 bits:
            // shift(0x10000001, 4) is 0x11.
            return ((n << by) | (n >> (32 - by)));
        }

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            Timing.Mark("App Launching");

            // Must run on the UI thread before any handler calls CheckBeginInvokeOnUI.
            DispatcherHelper.Initialize();

            // The core loads off the UI thread so launch is not held up. "Core Loaded" is marked
            // even when LoadCore is skipped.
            new Thread(delegate()
            {
                if (ViewModelLocator.EnsureCore())
                {
                    ViewModelLocator.LoadCore();
                }
                Timing.Mark("Core Loaded");
            }).Start();
        }

        public void DirectoryListing()
        {
            DirectoryListing("");
        }
        public void DirectoryListing(string filepath)
        {
            var filesystem = new Wp7FileSystem();
            string[] files = filesystem.ListDirectoryContents(filepath);
            foreach (string file in files)
            {
            }
            string[] directories = filesystem.ListSubdirectories(filepath);
            foreach (string dir in directories)
            {
                // Paths are joined with "/", so the root call yields "/name" for top-level
                // folders.
                DirectoryListing(filepath + "/" + dir);
            }
        }

        /// <summary>
        /// Vibrates and plays a sound for a new message. Only messages with IsUserGenerated set and
        /// a Uid other than DoNotNotify count. Each setting is off only when stored as the string
        /// "true"; a missing or other value leaves it on.
        /// </summary>
        private void NotifyOnNewMessage(Message m)
        {
            // we only care about messages that the user recieves
            if (!m.IsUserGenerated || m.Uid.Equals(DoNotNotify))
            {
                return;
            }

            // vibrate the phone
            string setting = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Application_VibrateDisabled) as string;
            if (!"true".Equals(setting))
            {
                DispatcherHelper.CheckBeginInvokeOnUI(delegate()
                {
                    // Vibrates phone when new message is received.
                    Microsoft.Devices.VibrateController.Default.Start(TimeSpan.FromMilliseconds(100));
                });
            }

            setting = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Application_SoundDisabled) as string;
            if (!"true".Equals(setting))
            {
                Action playSoundEffect = delegate()
                {
                    try
                    {
                        // Loaded once and cached. If loading throws, the field stays null and the
                        // next message tries again.
                        if (m_SoundEffect == null)
                        {
                            // get the resource string and create an audio stream
                            using (Stream s = TitleContainer.OpenStream("message.wav"))
                            {
                                m_SoundEffect = SoundEffect.FromStream(s);
                            }
                        }
                        // XNA audio needs FrameworkDispatcher.Update before Play when no XNA game
                        // loop runs. Any failure here only means no sound.
                        FrameworkDispatcher.Update();
                        m_SoundEffect.Play();
                    }
                    catch (Exception e)
                    {
                    }
                };

                DispatcherHelper.CheckBeginInvokeOnUI(playSoundEffect);
            }
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            DispatcherHelper.Initialize();
            // Unlike on launch, the core is loaded here on the UI thread.
            if (ViewModelLocator.EnsureCore())
            {
                ViewModelLocator.LoadCore();
            }
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            //NOTE: we need to save in the corresponding page, we can't really
            //save anything for a page while a user is not in the page

            ViewModelLocator.OnHiding();
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                System.Diagnostics.Debugger.Break();
            }
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            Exception lastException = e.ExceptionObject;
            // Must equal the message thrown on logout. Any exception whose message is "Exit" skips
            // the log.
            if ("Exit".Equals(lastException.Message))
            {
                return;
            }
            var fs = new Wp7FileSystem();
            fs.WriteToFile("lastException.txt", (stream) =>
            {
                // Writes a local timestamp, then the Data, Message and StackTrace of each
                // exception along the InnerException chain.
                StreamWriter writer = new StreamWriter(stream);
                writer.WriteLine(DateTime.Now.ToString());
                while (lastException != null)
                {
                    writer.WriteLine(lastException.Data);
                    writer.WriteLine(lastException.Message);
                    writer.WriteLine(lastException.StackTrace);
                    lastException = lastException.InnerException;
                }
                writer.Flush();
                writer.Close();
            });

            if (System.Diagnostics.Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                System.Diagnostics.Debugger.Break();
            }
        }

        private void RootFrame_Obscured(object sender, ObscuredEventArgs e)
        {
        }

        private void RootFrame_Unobscured(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Builds the root frame once. It becomes the root visual only after its first navigation
        /// (CompleteInitializePhoneApplication), so the splash screen stays up until then. The
        /// code navigates by short routes; the mapper turns each into its page and query string.
        /// </summary>
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            RootFrame = new PhoneApplicationFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;
            RootFrame.Obscured += RootFrame_Obscured;
            RootFrame.Unobscured += RootFrame_Unobscured;

            UriMapper mapper = new UriMapper();
            AddRoute(mapper, "/Intro", "/Pages/IntroPage.xaml");
            AddRoute(mapper, "/Register", "/Pages/NewAccountPage.xaml");
            AddRoute(mapper, "/Login", "/Pages/LoginPage.xaml");
            AddRoute(mapper, "/Compose", "/Pages/ComposePage.xaml");
            // A shared picture with nothing forwarded leaves both ids empty; the pages expect the
            // keys with empty values then.
            AddRoute(mapper, "/ComposeWithForward//", "/Pages/ComposePage.xaml?BinId=&MessageId=");
            AddRoute(mapper, "/ComposeWithForward/{BinId}/{MessageId}", "/Pages/ComposePage.xaml?BinId={BinId}&MessageId={MessageId}");
            AddRoute(mapper, "/Conversation/{Jid}", "/Pages/ConversationPage.xaml?Jid={Jid}");
            AddRoute(mapper, "/ConversationWithForward/{Jid}//", "/Pages/ConversationPage.xaml?Jid={Jid}&BinId=&MessageId=");
            AddRoute(mapper, "/ConversationWithForward/{Jid}/{BinId}/{MessageId}", "/Pages/ConversationPage.xaml?Jid={Jid}&BinId={BinId}&MessageId={MessageId}");
            AddRoute(mapper, "/Profile/{Jid}", "/Pages/ProfilePage.xaml?Jid={Jid}");
            AddRoute(mapper, "/ProfileBacktrack/{Jid}/{BacktrackOnNewConvo}", "/Pages/ProfilePage.xaml?Jid={Jid}&BacktrackOnNewConvo={BacktrackOnNewConvo}");
            AddRoute(mapper, "/ProfilePic/{mode}/{JidUrl}", "/Pages/LargePictureViewer.xaml?mode={mode}&JidUrl={JidUrl}");
            // A picture with no download address is shown from the cache only (web empty).
            AddRoute(mapper, "/ImageView/{local}/", "/Pages/LargePictureViewer.xaml?local={local}&web=");
            AddRoute(mapper, "/ImageView/{local}/{web}", "/Pages/LargePictureViewer.xaml?local={local}&web={web}");
            AddRoute(mapper, "/Group/{IsGroup}/{Jid}", "/Pages/GroupPage.xaml?IsGroup={IsGroup}&Jid={Jid}");
            AddRoute(mapper, "/SearchContacts", "/Pages/SearchContacts.xaml");
            AddRoute(mapper, "/Search", "/Views/SearchPage.xaml");
            AddRoute(mapper, "/Settings", "/Views/SettingsPage.xaml");
            AddRoute(mapper, "/Appearance", "/Views/AppearancePage.xaml");
            AddRoute(mapper, "/Account", "/Views/AccountPage.xaml");
            AddRoute(mapper, "/TellAFriend", "/Views/TellAFriendPage.xaml");
            AddRoute(mapper, "/AboutUs", "/Views/AboutUsPage.xaml");
            AddRoute(mapper, "/Debug", "/Views/DebugView.xaml");
            AddRoute(mapper, "/Notifications", "/Views/NotificationsPage.xaml");
            AddRoute(mapper, "/Privacy", "/Views/PrivacyPage.xaml");
            AddRoute(mapper, "/YourName", "/Views/YourNamePage.xaml");
            AddRoute(mapper, "/YourEmail", "/Views/YourEmailPage.xaml");
            AddRoute(mapper, "/ConfirmEmail", "/Views/ConfirmEmailPage.xaml");
            AddRoute(mapper, "/License", "/Views/LicensePage.xaml");
            AddRoute(mapper, "/Logging", "/Views/TestSuite.xaml");
            AddRoute(mapper, "/BlockChooser", "/Pages/BlockChooserPage.xaml");
            AddRoute(mapper, "/Block", "/Pages/BlockPage.xaml");
            AddRoute(mapper, "/ImageManipulation/{Task}/{Imgname}", "/Views/ImageManipulationPage.xaml?Task={Task}&Imgname={Imgname}");
            RootFrame.UriMapper = mapper;

            phoneApplicationInitialized = true;
        }

        private static void AddRoute(UriMapper mapper, string route, string page)
        {
            mapper.UriMappings.Add(new UriMapping { Uri = new Uri(route, UriKind.Relative), MappedUri = new Uri(page, UriKind.Relative) });
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
            {
                RootVisual = RootFrame;
            }

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

    }
}
