/*
 * Shows one chat conversation as a scrolling list of timestamp headers and message bubbles, and
 * lets the user type and send text, attach a picture from the camera or gallery, insert smileys
 * and forward messages. OnNavigatedTo binds the conversation view model, adds at most the newest
 * ten messages and keeps older ones aside until the user scrolls near the top, when LoadMore
 * inserts them above. New messages arrive through the view model's OnMessageAdded event and go
 * through AddMessageToConversation, which skips duplicates and adds a header after gaps of 15
 * minutes or more. Scrolling is driven through the VerticalScroll property, and m_StuckAtBottom
 * decides whether layout changes keep the view pinned to the bottom or anchored to the content. A
 * timer reports typing state while the text changes, and camera photos are rotated by their EXIF
 * orientation and scaled before they are attached.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Fendelix.Phone;
using Fendelix.Phone.Core;
using Fendelix.Phone.ViewModel;
using Fendelix.Phone.ViewComponents;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.Core.Helpers;
using GalaSoft.MvvmLight.Threading;

using System.IO;
using Microsoft.Phone.Net.NetworkInformation;
using System.Threading;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ExifLib;
using System.Linq;
using Fendelix.Phone.Platform;
using Microsoft.Xna.Framework.Media;
using Fendelix.Phone.Views;

namespace Fendelix.Phone.Pages
{
    public partial class ConversationPage : PopupPhoneApplicationPage
    {
        /// <summary>
        /// Period in milliseconds of the typing-state timer started in ScheduleIsTyping; both the
        /// first tick and each repeat come after 2 seconds.
        /// </summary>
        private const int IS_TYPING_SEND_PERIOD = 2 * 1000;
        /// <summary>
        /// Number of newest messages shown on first load. For 25 messages, indexes 0 to 14 go to
        /// m_UnloadedMessages and 15 to 24 are shown; for 4 messages nothing is held back and no
        /// load-more row is added.
        /// </summary>
        private const int FIRST_LOAD_COUNT = 10;

        /// <summary>
        /// Set by ToSend_KeyDown for keys other than Back and Enter, and read and cleared by each
        /// IsTypingUpdate tick, so it means "typed since the last tick".
        /// </summary>
        private bool m_TextChanged = false;
        private Timer m_IsTypingTimer;
        private DispatcherTimer m_UpdateTimestampDispatcher;
        private bool m_CurrentlyDisplayed;
        
        /// <summary>
        /// Assigned only when OnNavigatedTo finds no DataContext, and then used as the page's
        /// DataContext, so both refer to the same view model.
        /// </summary>
        private ConvoMessagesViewModel m_Convo;

        private bool m_FirstLoad = true;

        /// <summary>
        /// Older messages not yet placed in the list, oldest first; LoadMore takes from the front
        /// of this list.
        /// </summary>
        private List<MessageFacade> m_UnloadedMessages;
        /// <summary>
        /// Time the last "typing" true state was sent; DateTime.MinValue makes the next eligible
        /// tick send at once.
        /// </summary>
        private DateTime m_LastIsTypingUpdate = DateTime.MinValue;

        /// <summary>
        /// Created from the ListBoxTemplate resource rather than declared in markup; it becomes the
        /// ScrollViewer's content on first load.
        /// </summary>
        private ListBox DialogueListbox;
        private Grid LoadMoreItem;

        /// <summary>
        /// Keyed by MessageUniqueId so a message that reaches the page twice, for example from the
        /// initial load and from OnMessageAdded, gets only one bubble.
        /// </summary>
        private Dictionary<string, bool> m_MessageAdded = new Dictionary<string, bool>();
        /// <summary>
        /// Timestamp of the message at the bottom-most position added so far; appended live
        /// messages compare against it to decide on a header.
        /// </summary>
        private DateTime m_BottomTime = DateTime.MinValue;
        private DateTime m_TopTime = DateTime.MinValue;
        private int m_BottomPos = 0;
        private int m_TopPos = 0;

        private BitmapImage m_TempPic = new BitmapImage(new Uri("/images/image_placeholder.jpg", UriKind.Relative));
        /// <summary>
        /// Shared 4096-byte copy buffer for the camera path in AttachPictureClick.
        /// </summary>
        private byte[] m_DataBuffer = new byte[4096];

        public ConversationPage()
        {
            var initConvo = Timing.BeginMeasure("Init Conversation");
            this.InitializeComponent();
            
            Timing.EndMeasure(initConvo);

            var loadTemp = Timing.BeginMeasure("Load Convo Template");

            // Each LoadContent call builds a new element tree from the template, so the page owns
            // its own ListBox and load-more Grid.
            var res = Resources["ListBoxTemplate"];
            var dataTemplate = res as DataTemplate;
            DialogueListbox = dataTemplate.LoadContent() as ListBox;

            res = Resources["LoadMoreTemplate"];
            dataTemplate = res as DataTemplate;
            LoadMoreItem = dataTemplate.LoadContent() as Grid;

            Timing.EndMeasure(loadTemp);

            var findEle = Timing.BeginMeasure("Find Convo Components");
            var scrollBar = FindElementRecursive(this, typeof(ScrollBar)) as ScrollBar;
            Timing.EndMeasure(findEle);

            // Empty raises OnArrange on each layout pass, so scroll position is recomputed
            // whenever the content height may have changed.
            Empty.OnArrange += () => UpdateScrolling();

            var setup = Timing.BeginMeasure("Setup TextBox");
            SetupTextBox(ToSend.TextBox);
            Timing.EndMeasure(setup);

            // A picked smiley is appended with a trailing space so the next typed text does not
            // run into it; the tray then closes, restoring focus if it had been taken from the
            // text box.
            SmileyBox.OnSmileyClicked += (smiley) =>
            {
                ToSend.Text += smiley + " ";

                if (SmileyBox.Visibility == Visibility.Visible)
                {
                    CloseSmileyTray();
                }
            };

            AttachmentBox.OnCameraClicked += () =>
            {
                AttachPictureClick(true);
            };

            AttachmentBox.OnGalleryClicked += () =>
            {
                AttachPictureClick(false);
            };

            // Refreshes the relative timestamp headers once a minute while the page is shown;
            // OnNavigatedTo starts it and OnNavigatedFrom stops it.
            m_UpdateTimestampDispatcher = new DispatcherTimer();
            m_UpdateTimestampDispatcher.Interval = TimeSpan.FromMinutes(1);
            m_UpdateTimestampDispatcher.Tick += (sender, ev) =>
                {
                    Dispatcher.BeginInvoke(() =>
                        {
                            UpdateTimeStamps();
                        });
                };
        }

        /// <summary>
        /// The text box that currently holds the selectNone handler, kept so the handler can be
        /// moved when Send_Click swaps in a new text box.
        /// </summary>
        TextBox oldTextbox = null;

        /// <summary>
        /// Moves the focus handler from the previous text box to the new one, so exactly one box
        /// places the caret at the end on focus.
        /// </summary>
        private void SetupTextBox(TextBox textBox)
        {
            if (oldTextbox != null)
            {
                oldTextbox.GotFocus -= selectNone;
            }

            textBox.GotFocus += selectNone;
            oldTextbox = textBox;
        }

        /// <summary>
        /// On focus, puts the caret after the last character with no selection, so typing continues
        /// the draft instead of replacing selected text.
        /// </summary>
        private void selectNone(object sender, RoutedEventArgs args)
        {
            var tb = sender as TextBox;
            tb.Select(tb.Text.Length, 0);
        }

        /// <summary>
        /// Landscape hides the banner and display name to give room to the messages, and every list
        /// item is resized to the new width so bubbles and headers span the screen.
        /// </summary>
        protected override void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            base.OnOrientationChanged(e);

            switch (e.Orientation)
            {
                case PageOrientation.Landscape:
                case PageOrientation.LandscapeLeft:
                case PageOrientation.LandscapeRight:
                    TapHereBanner.Visibility = Visibility.Collapsed;
                    DisplayNameText.Visibility = Visibility.Collapsed;
                    break;
                default:
                    TapHereBanner.Visibility = Visibility.Visible;
                    DisplayNameText.Visibility = Visibility.Visible;
                    break;
            }

            foreach (FrameworkElement ele in DialogueListbox.Items)
            {
                ele.Width = GetWidthForOrientation();
            }
        }

        /// <summary>
        /// Portrait variants give 480 and every other orientation gives 720; new headers and
        /// bubbles take this width when created.
        /// </summary>
        public int GetWidthForOrientation()
        {
            if (this.Orientation == PageOrientation.Portrait || this.Orientation == PageOrientation.PortraitDown || this.Orientation == PageOrientation.PortraitUp)
            {
                return 480;
            }

            return 720;
        }

        /// <summary>
        /// When the smiley or attachment tray is open, Back only closes the trays and cancels
        /// navigation, staying on the page; the current time is stored in m_LastPopupOpen.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            if (SmileyBox.Visibility == Visibility.Visible || AttachmentBox.Visibility == Visibility.Visible)
            {
                m_LastPopupOpen = DateTime.Now;
                SmileyBox.Visibility = Visibility.Collapsed;
                AttachmentBox.Visibility = Visibility.Collapsed;

                e.Cancel = true;
            }

            base.OnBackKeyPress(e);
        }

        /// <summary>
        /// Appends a live message at the end of the list, comparing against the timestamp of the
        /// bottom-most message for the header decision.
        /// </summary>
        private int AddMessageToConversation(MessageFacade msg)
        {
            return AddMessageToConversation(msg, m_BottomTime, DialogueListbox.Items.Count);
        }

        /// <summary>
        /// Returns 0 for a duplicate, 2 when a timestamp header was created and 1 otherwise;
        /// LoadMore adds these return values to know where the next older message goes. A position
        /// below zero appends, any other value inserts there.
        /// </summary>
        private int AddMessageToConversation(MessageFacade msg, DateTime lastTime, int position)
        {
            TextBlock timestamp = null;

            // Duplicates are dropped before anything is built, so repeated events leave the list
            // unchanged.
            if (m_MessageAdded.ContainsKey(msg.MessageUniqueId))
            {
                return 0;
            }

            m_MessageAdded[msg.MessageUniqueId] = true;

            // A header is made when the gap from lastTime is 15 minutes or more: with lastTime at
            // 10:00, a message at 10:14 gets none and one at 10:15 gets one. With lastTime at
            // DateTime.MinValue the first message of a batch always gets one.
            if (msg.Timestamp.Subtract(lastTime).TotalMinutes >= 15)
            {
                timestamp = new TextBlock();
                // Text is relative to the server's current time, which is why UpdateTimeStamps
                // rewrites these headers later.
                timestamp.Text = FormatHelper.convertTimeToString(msg.Timestamp, ViewModelLocator.MainStatic.Core.Network.CurrentServerTime, false);
                timestamp.FontSize = 24;
                timestamp.Foreground = new SolidColorBrush(Color.FromArgb(255, 102, 116, 131));
                timestamp.Width = GetWidthForOrientation();
                timestamp.TextAlignment = TextAlignment.Center;
                timestamp.Margin = new Thickness(0, 0, 0, 0);
            }

            UserControl convoBubble = null;

            // The bubble class is picked by DisplayType, and for Normal messages also by
            // direction; only Normal bubbles can forward and only Status and incoming bubbles open
            // the sender's profile from their picture.
            if (msg.DisplayType == MessageType.Status)
            {
                convoBubble = new StatusConvoBubble(msg, msg.DisplayPic);
                (convoBubble as StatusConvoBubble).OnClicked += bubble_OnClicked;
                (convoBubble as StatusConvoBubble).OnDisplayPicClicked += ConversationPage_OnDisplayPicClicked;
                convoBubble.Width = GetWidthForOrientation();
            }
            else if (msg.DisplayType == MessageType.System)
            {
                convoBubble = new SystemConvoBubble(msg, msg.DisplayPic);
                (convoBubble as SystemConvoBubble).OnClicked += bubble_OnClicked;
                convoBubble.Width = GetWidthForOrientation();
            }
            else if (msg.DisplayType == MessageType.Normal)
            {
                if (msg.IsOutgoing)
                {
                    convoBubble = new OutgoingConvoBubble(msg);
                    (convoBubble as OutgoingConvoBubble).OnClicked += bubble_OnClicked;
                    (convoBubble as OutgoingConvoBubble).OnForwardClicked += bubble_OnForwardClicked;
                    convoBubble.Width = GetWidthForOrientation();
                }
                else
                {
                    convoBubble = new IncomingConvoBubble(msg, msg.DisplayPic);
                    (convoBubble as IncomingConvoBubble).OnClicked += bubble_OnClicked;
                    (convoBubble as IncomingConvoBubble).OnForwardClicked += bubble_OnForwardClicked;
                    (convoBubble as IncomingConvoBubble).OnDisplayPicClicked += ConversationPage_OnDisplayPicClicked;
                    convoBubble.Width = GetWidthForOrientation();
                }
            }

            if (convoBubble != null)
            {
                // In the append case the bubble's own index becomes the position used below; when
                // inserting, the header goes first at position and the bubble right after it.
                if (position < 0)
                {
                    if (timestamp != null)
                    {
                        DialogueListbox.Items.Add(timestamp);
                    }

                    DialogueListbox.Items.Add(convoBubble);
                    position = DialogueListbox.Items.Count - 1;
                }
                else if (timestamp != null)
                {
                    DialogueListbox.Items.Insert(position, timestamp);
                    DialogueListbox.Items.Insert(position + 1, convoBubble);
                }
                else
                {
                    DialogueListbox.Items.Insert(position, convoBubble);
                }
            }

            // Tracks the bottom-most message so later appends measure their gap from the newest
            // shown message.
            if (m_BottomPos <= position)
            {
                m_BottomPos = position;
                m_BottomTime = msg.Timestamp;
            }

            if (m_TopPos > position)
            {
                m_TopPos = position;
                m_TopTime = msg.Timestamp;
            }

            return timestamp != null ? 2 : 1;
        }

        /// <summary>
        /// Ignored while WasPopupOpen is true, so a tap that closes a popup does not also navigate;
        /// otherwise opens the profile of the message's correspondent.
        /// </summary>
        void ConversationPage_OnDisplayPicClicked(MessageFacade msg)
        {
            if (!WasPopupOpen)
            {
                this.NavigationService.Navigate(new Uri("/ProfileBacktrack/" + msg.Correspondent + "/1", UriKind.Relative));
            }
        }

        /// <summary>
        /// Walks the list from the end backwards, so when a header is reached lastMessage holds the
        /// bubble just below it, and the header text is rebuilt from that message's timestamp
        /// against the current server time. A header with no bubble after it is left as is.
        /// </summary>
        private void UpdateTimeStamps()
        {
            lock (DialogueListbox)
            {
                var lastMessage = default(MessageFacade);
                for (int i = DialogueListbox.Items.Count - 1; i >= 0; i--)
                {
                    if (DialogueListbox.Items[i] is TextBlock)
                    {
                        if (lastMessage != null)
                        {
                            ((TextBlock)DialogueListbox.Items[i]).Text = FormatHelper.convertTimeToString(lastMessage.Timestamp, ViewModelLocator.MainStatic.Core.Network.CurrentServerTime, false);
                        }
                    }
                    else if (DialogueListbox.Items[i] is ConvoBubble)
                    {
                        lastMessage = (MessageFacade)(DialogueListbox.Items[i] as ConvoBubble).DataContext;
                    }
                }
            }
        }

        /// <summary>
        /// For platform messages only: content with an id opens the image viewer, passing the image
        /// URL URL-encoded when present; otherwise a launchable URL opens in the web browser, and
        /// anything else shows an unsupported-content message.
        /// </summary>
        private void bubble_OnClicked(MessageFacade msg)
        {
            if (!WasPopupOpen && msg.IsPlatformMessage)
            {
                if (msg.ContentId != null)
                {
                    if (msg.ImageUrl != null)
                    {
                        this.NavigationService.Navigate(new Uri("/ImageView/" + msg.ContentId + "/" + System.Net.HttpUtility.UrlEncode(msg.ImageUrl), UriKind.Relative));
                    }
                    else
                    {
                        this.NavigationService.Navigate(new Uri("/ImageView/" + msg.ContentId + "/", UriKind.Relative));
                    }
                }
                else if (msg.LaunchableUrl != null)
                {
                    var browserTask = new WebBrowserTask();
                    browserTask.Uri = new Uri(msg.LaunchableUrl);
                    browserTask.Show();
                }
                else
                {
                    ShowOkPopup("Unsupported App", "We don\'t currently have support for this type of content on Windows Phone.");
                }
            }
        }

        /// <summary>
        /// Lists the open conversations in a popup and sends the user either to a new compose page
        /// or to the chosen conversation, carrying the conversation id and message id in the URI.
        /// When msg is null both path segments are empty strings.
        /// </summary>
        static public void ForwardMessage(MessageFacade msg, string binid, NavigationService navigation, PopupPhoneApplicationPage oldPage)
        {
            var convos = new List<ContactViewModel>();
            var contactsManager = ViewModelLocator.MainStatic.ContactsManagerVM;

            foreach (var convo in ViewModelLocator.MainStatic.ConvoManagerVM.OpenConversations)
            {
                convos.Add(contactsManager.GetContactViewModel(convo.Identifier));
            }

            var contactList = new ContactListPopup(
                "SELECT CONVERSATION TO SHARE", 
                "with", 
                "Conversation", 
                "No conversations.",
                false,
                convos);
            var popup = oldPage.ShowPopup(contactList);

            var convoPage = oldPage as ConversationPage;

            // Stays true unless the user picks a conversation or New Conversation, so closing the
            // popup any other way clears HomePage2.PictureId.
            var cancelled = true;

            contactList.AddButton("New Conversation", () =>
            {
                cancelled = false;

                if (convoPage != null)
                {
                    // Asks the page to backtrack one step on its next navigation, so the
                    // forwarding flow can return past this conversation.
                    convoPage.BacktrackOnNavigate = 1;
                }

                navigation.Navigate(
                    new Uri(string.Format("/ComposeWithForward/{0}/{1}",
                                          msg == null ? "" : binid,
                                          msg == null ? "" : msg.MessageId),
                        UriKind.Relative));

                popup.IsOpen = false;
            });

            contactList.OnContactSelected += (cvm) =>
            {
                cancelled = false;

                popup.IsOpen = false;

                if (convoPage != null)
                {
                    convoPage.BacktrackOnNavigate = 1;
                }

                // Preloads the target conversation before navigating so its page can bind to it on
                // arrival.
                ViewModelLocator.MainStatic.PreloadConvo(cvm.Identifier);

                navigation.Navigate(
                    new Uri(string.Format("/ConversationWithForward/{0}/{1}/{2}",
                                          cvm.Identifier,
                                          msg == null ? "" : binid,
                                          msg == null ? "" : msg.MessageId),
                        UriKind.Relative));
            };
            popup.Closed += (sender, e) =>
                {
                    if (cancelled)
                    {
                        HomePage2.PictureId = null;
                    }
                };
        }

        /// <summary>
        /// Forwards using this conversation's identifier as the bin id that goes with the message
        /// id.
        /// </summary>
        private void bubble_OnForwardClicked(MessageFacade msg)
        {
            var vm = DataContext as ConvoMessagesViewModel;
            ForwardMessage(msg, vm.ConvoVM.Identifier, NavigationService, this);
        }

        /// <summary>
        /// Posts the action to the UI dispatcher from a background thread every 100 ms until one
        /// posted delegate has run and set hasRun.
        /// </summary>
        private void GuaranteeInvoke(Action action)
        {
            var t = new Thread(() =>
                {
                    bool hasRun = false;
                    while (!hasRun)
                    {
                        Dispatcher.BeginInvoke(() =>
                            {
                                hasRun = true;
                                action.Invoke();
                            });
                        Thread.Sleep(100);
                    }
                });
            t.Start();
        }

        /// <summary>
        /// ScrollViewer.VerticalOffset is read-only, so scrolling is done by setting this property,
        /// whose change callback calls ScrollToVerticalOffset.
        /// </summary>
        public static readonly DependencyProperty VerticalScrollProperty = DependencyProperty.Register(
            "VerticalScroll", typeof(double), typeof(ConversationPage), new PropertyMetadata(0.0, OnVerticalScrollChanged));

        public double VerticalScroll
        {
            get { return (double)GetValue(VerticalScrollProperty); }
            set { SetValue(VerticalScrollProperty, value); }
        }

        private static void OnVerticalScrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var convoPage = (ConversationPage)d;
            convoPage.DialogueScrollView.ScrollToVerticalOffset((double)e.NewValue);
        }

        /// <summary>
        /// Shared by all instances and started once by the static constructor, before any page
        /// exists.
        /// </summary>
        private static WorkerThread m_Worker = new WorkerThread();

        static ConversationPage()
        {
            m_Worker.Start();
        }

        private void ScrollToBottom()
        {
            ScrollToBottom(0);
        }

        /// <summary>
        /// The flag is set both before and after the scroll so it ends up true even if a scroll bar
        /// ValueChanged raised during the scroll cleared it.
        /// </summary>
        private void ScrollToBottom(int attempt)
        {
            m_StuckAtBottom = true;
            ScrollTo((int)this.DialogueScrollView.ScrollableHeight, attempt);
            m_StuckAtBottom = true;
        }

        /// <summary>
        /// When the offset already equals the target, another attempt is posted to the dispatcher,
        /// up to attempt 2, so the scroll is repeated after pending layout; from attempt 3 on it
        /// returns without setting anything.
        /// </summary>
        private void ScrollTo(int scrollTo, int attempt)
        {
            if (DialogueScrollView.VerticalOffset == scrollTo)
            {
                if (attempt > 2)
                {
                    return;
                }

                Dispatcher.BeginInvoke(() => ScrollTo(scrollTo, attempt + 1));
            }

            VerticalScroll = scrollTo;
            m_LastOffset = scrollTo;
        }

        private double m_LastOffset = 0;

        /// <summary>
        /// Adds the new message at the bottom; only when the page is on screen are messages marked
        /// read and the view scrolled down, and the scroll is posted so it runs after the new
        /// bubble has been laid out.
        /// </summary>
        private void convo_OnMessageAdded(MessageFacade msg)
        {
            var vm = DataContext as ConvoMessagesViewModel;

            AddMessageToConversation(msg);

            if (m_CurrentlyDisplayed)
            {
                vm.ReadMessages();

                Dispatcher.BeginInvoke(() =>
                {
                    ScrollToBottom();
                });
            }

            (App.Current as App).ConvoGotMessage = true;
        }

        /// <summary>
        /// True while the text box has focus; Send_Click and ToggleSmileyBox use it to decide
        /// whether focus should return to the text box.
        /// </summary>
        bool m_HadFocus = false;

        /// <summary>
        /// Runs on the timer thread and does its work on the UI thread. Empty text sends "not
        /// typing" on each tick; otherwise "typing" is sent only when the text changed since the
        /// last tick and at least 5 seconds have passed since the last send. With steady typing and
        /// ticks every 2 s this sends at 2 s, then 8 s, and so on.
        /// </summary>
        protected void IsTypingUpdate()
        {
            Dispatcher.BeginInvoke(() =>
                {
                    var now = DateTime.Now;
                    var changed = m_TextChanged;
                    m_TextChanged = false;

                    if (ToSend.Text.Length == 0)
                    {
                        m_LastIsTypingUpdate = DateTime.MinValue;
                        m_Convo.UpdateAmTyping(false);
                    }
                    else
                    {
                        if (changed)
                        {
                            if (now.Subtract(m_LastIsTypingUpdate).TotalSeconds >= 5)
                            {
                                m_LastIsTypingUpdate = now;
                                m_Convo.UpdateAmTyping(true);
                            }
                        }
                    }
                });
        }

        /// <summary>
        /// Replaces any running timer, so repeated navigation leaves one typing timer active.
        /// </summary>
        protected void ScheduleIsTyping()
        {
            if (m_IsTypingTimer != null)
            {
                UnscheduleIsTyping();
            }

            m_IsTypingTimer = new Timer((object state) =>
                {
                    IsTypingUpdate();
                }, null, IS_TYPING_SEND_PERIOD, IS_TYPING_SEND_PERIOD);
        }

        /// <summary>
        /// The field is cleared before the timer is stopped with Change(-1, -1), which sets both
        /// due time and period to infinite.
        /// </summary>
        protected void UnscheduleIsTyping()
        {
            if (m_IsTypingTimer != null)
            {
                var tmpTimer = m_IsTypingTimer;
                m_IsTypingTimer = null;
                tmpTimer.Change(-1, -1);
            }
        }

        /// <summary>
        /// Extent and viewport heights seen by the previous UpdateScrolling, used to keep the
        /// content anchored when it grows above the view.
        /// </summary>
        private double m_LastHeight = 0;
        private double m_LastViewHeight = 0;

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            m_CurrentlyDisplayed = true;

            // The conversation identifier comes from the Jid query parameter of the navigation
            // URI.
            string binId = NavigationContext.QueryString["Jid"];

            switch (this.Orientation)
            {
                case PageOrientation.Landscape:
                case PageOrientation.LandscapeLeft:
                case PageOrientation.LandscapeRight:
                    TapHereBanner.Visibility = Visibility.Collapsed;
                    DisplayNameText.Visibility = Visibility.Collapsed;
                    break;
                default:
                    TapHereBanner.Visibility = Visibility.Visible;
                    DisplayNameText.Visibility = Visibility.Visible;
                    break;
            }

            var getDataContext = Timing.BeginMeasure("getDataContext");

            // The view model is bound only on the first visit; returning to the page keeps the
            // existing binding and the list built earlier.
            if (DataContext == null)
            {
                m_Convo = ViewModelLocator.MainStatic.GetConvoMessagesVM(binId);
                DataContext = m_Convo;
                ViewModelLocator.MainStatic.WaitForConvoLoad(binId);
            }

            Timing.EndMeasure(getDataContext);

            m_UpdateTimestampDispatcher.Start();

            // The rest is posted to the dispatcher so the page can be shown before the list is
            // built; a conversation deleted while away sends the user straight back.
            Dispatcher.BeginInvoke(() =>
            {
                ScheduleIsTyping();

                var vm = DataContext as ConvoMessagesViewModel;

                if (vm.ConvoHasBeenDeleted())
                {
                    NavigationService.GoBack();
                    return;
                }


                // Only the first visit builds the list, hooks the view model events, applies query
                // parameters and restores the saved draft; later visits only scroll to the bottom.
                if (m_FirstLoad)
                {
                    m_FirstLoad = false;

                    (App.Current as App).EnteredConvoPage = true;

                    #region Add messages


                    var initialMessages = Timing.BeginMeasure("Initial Messages");

                    int total = vm.Dialogue.Count;
                    var lastTime = DateTime.MinValue;

                    // Index of the first message to show; messages before it are held in
                    // m_UnloadedMessages for LoadMore.
                    int firstLoadStart = Math.Max(0, total - FIRST_LOAD_COUNT);

                    m_UnloadedMessages = new List<MessageFacade>();
                    for (int i = 0; i < firstLoadStart; i++)
                    {
                        m_UnloadedMessages.Add(vm.Dialogue[i]);
                    }

                    for (int i = firstLoadStart; i < total; i++)
                    {
                        var message = vm.Dialogue[i];

                        // Passing -1 appends, and lastTime follows each added message so headers
                        // appear only at gaps of 15 minutes or more within this batch.
                        AddMessageToConversation(message, lastTime, -1);

                        lastTime = message.Timestamp;
                    }

                    DialogueScrollView.Content = DialogueListbox;

                    Timing.EndMeasure(initialMessages);

                    // The load-more row goes above the messages only when older messages are held
                    // back and something was shown.
                    if (m_UnloadedMessages.Count > 0 && DialogueListbox.Items.Count > 0)
                    {
                        DialogueListbox.Items.Insert(0, LoadMoreItem);
                    }

                    #endregion

                    vm.OnMessageAdded += new ConvoMessagesViewModel.MessageAdded(convo_OnMessageAdded);
                    vm.OnClearDialogue += new Action(ClearDialogue);

                    if (NavigationContext.QueryString.ContainsKey("MessageId") &&
                        NavigationContext.QueryString.ContainsKey("BinId"))
                    {
                        var platformMessageId = NavigationContext.QueryString["MessageId"];
                        var platformMessageBinId = NavigationContext.QueryString["BinId"];

                        // A picture token left in HomePage2.PictureId is loaded from the media
                        // library and attached; the token is cleared in finally so it is used once
                        // even if loading fails.
                        if (HomePage2.PictureId != null)
                        {
                            try
                            {
                                var lib = new Microsoft.Xna.Framework.Media.MediaLibrary();
                                var pic = lib.GetPictureFromToken(HomePage2.PictureId);

                                GotPicture(pic.GetImage(), false);
                            }
                            finally
                            {
                                HomePage2.PictureId = null;
                            }
                        }

                        // A platform message is previewed only when both ids are non-null and
                        // non-empty, and only when the view model can build a facade for them.
                        if (platformMessageId != null && !string.Empty.Equals(platformMessageId) && platformMessageBinId != null && !string.Empty.Equals(platformMessageBinId))
                        {
                            var msg = m_Convo.CreatePlatformMessageFacadeForMessage(platformMessageBinId, platformMessageId);
                            if (msg != null)
                            {
                                PlatformMessage.DataContext = msg;
                                PlatformMessage.Visibility = Visibility.Visible;
                            }
                        }
                    }

                    var app = App.Current as App;

                    // Restores the unsent draft that OnNavigatingFrom stored for this
                    // conversation.
                    if (app.SavedConvoText.ContainsKey(m_Convo.ConvoVM.Identifier))
                    {
                        ToSend.Text = app.SavedConvoText[m_Convo.ConvoVM.Identifier];
                    }
                }
                else
                {
                    Dispatcher.BeginInvoke(() =>
                        {
                            ScrollToBottom();
                        });
                }

                vm.ReadMessages();

                // An attachment kept by the view model from before is shown again in the preview
                // area.
                var last = vm.LastAttachment;

                if (last != null)
                {
                    PlatformMessage.DataContext = last;
                    PlatformMessage.Visibility = Visibility.Visible;
                }

                LoadingProgress.IsIndeterminate = false;
                LoadingBar.Visibility = Visibility.Collapsed;

                // The scroll bar is looked up again here because the list content has just been
                // set; the synchronous call below covers the case where it already exists.
                RebindScrollView();
            });
            RebindScrollView();
        }

        /// <summary>
        /// Removing before adding keeps exactly one ValueChanged subscription however many times
        /// this runs; when no ScrollBar is found in the tree yet, nothing happens.
        /// </summary>
        protected void RebindScrollView()
        {
            ScrollBar sb = (ScrollBar)FindElementRecursive(this.DialogueScrollView, typeof(ScrollBar));
            if (sb != null)
            {
                sb.ValueChanged -= sb_ValueChanged;
                sb.ValueChanged += sb_ValueChanged;
            }
        }

        protected void LoadMore()
        {
            LoadMore(m_UnloadedMessages.Count);
        }

        /// <summary>
        /// Inserts up to count of the oldest held-back messages at the top, in order. addedCount is
        /// both the insert position and the running number of added items: for messages at 9:00,
        /// 9:05 and 9:30, the first goes to 0 with a header (2), the second to 2 (3), and the
        /// third, 25 minutes later, to 3 with a header (5).
        /// </summary>
        protected void LoadMore(int count)
        {
            count = Math.Min(count, m_UnloadedMessages.Count);

            var lastTime = DateTime.MinValue;
            int addedCount = 0;
            var newMessages = m_UnloadedMessages.Take(count);
            foreach (var message in newMessages)
            {
                addedCount += AddMessageToConversation(message, lastTime, addedCount);

                lastTime = message.Timestamp;
            }

            // The loaded messages are removed from the front, so the next call continues with the
            // remaining ones.
            m_UnloadedMessages = m_UnloadedMessages.Skip(count).ToList();
        }

        /// <summary>
        /// True while the view should follow the bottom; UpdateScrolling pins to the bottom when
        /// set and otherwise keeps the current content in place.
        /// </summary>
        bool m_StuckAtBottom = true;
        /// <summary>
        /// Prevents the Back key from opening a second delete-attachment dialog while one is
        /// showing.
        /// </summary>
        bool m_ShowingDialogue = false;

        /// <summary>
        /// Stops the timestamp refresh and typing timer so they do not run while the page is off
        /// screen.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            m_UpdateTimestampDispatcher.Stop();
            UnscheduleIsTyping();
        }

        /// <summary>
        /// Closes the smiley tray, sends "not typing" and saves the draft text under the
        /// conversation identifier.
        /// </summary>
        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            base.OnNavigatingFrom(e);

            m_LastPopupOpen = DateTime.Now;
            SmileyBox.Visibility = Visibility.Collapsed;

            m_CurrentlyDisplayed = false;

            var vm = DataContext as ConvoMessagesViewModel;
            vm.UpdateAmTyping(false);

            (App.Current as App).SavedConvoText[m_Convo.ConvoVM.Identifier] = ToSend.Text;

            // Handlers are removed only on Back navigation; when navigating forward the page stays
            // alive and keeps receiving messages. Removing a new delegate works because delegates
            // compare by target and method.
            if (e.NavigationMode == NavigationMode.Back)
            {
                vm.OnMessageAdded -= new ConvoMessagesViewModel.MessageAdded(convo_OnMessageAdded);
                vm.OnClearDialogue -= ClearDialogue;
            }
        }

        /// <summary>
        /// Resets the list and all position, time and duplicate tracking together, so messages
        /// added afterwards are treated as new.
        /// </summary>
        private void ClearDialogue()
        {
            DialogueListbox.Items.Clear();
            m_MessageAdded.Clear();
            m_BottomTime = DateTime.MinValue;
            m_BottomPos = 0;
            m_TopTime = DateTime.MinValue;
            m_TopPos = 0;
        }

        private DateTime m_LastSendTime = DateTime.MinValue;

        /// <summary>
        /// Clicks within 1000 ms of the previous send are ignored. A previewed attachment is sent
        /// first by its message id, then non-blank text as a text message.
        /// </summary>
        private void Send_Click(object sender, EventArgs e)
        {
            if (DateTime.Now.Subtract(m_LastSendTime).TotalMilliseconds < 1000)
            {
                return;
            }
            m_LastSendTime = DateTime.Now;

            var vm = DataContext as ConvoMessagesViewModel;

            if (PlatformMessage.Visibility == Visibility.Visible)
            {
                vm.SendPlatformMessage((PlatformMessage.DataContext as MessageFacade).MessageId);

                PlatformMessage.Visibility = Visibility.Collapsed;
                PlatformMessage.DataContext = null;

                vm.LastAttachment = null;
            }

            // Don't send an empty message.
            var text = ToSend.Text.Trim();
            if (!String.IsNullOrEmpty(text))
            {
                Fendelix.Phone.Core.Datatypes.Message mess;

                mess = Fendelix.Phone.Core.Datatypes.Message.OutgoingTextMessage(text, vm.ConvoVM.Identifier, ViewModelLocator.MainStatic.Core.Network.CurrentServerTime);

                vm.SendMessage(mess);

                // Focus returns to the text box if it had it or recently had it, since the text
                // box is about to be replaced.
                var refocus = FocusManager.GetFocusedElement() == ToSend || m_HadFocus;
                // A new empty text box replaces the old one, clearing the typed text, and gets the
                // caret-at-end handler.
                var newTextBox = new TextBox();
                SetupTextBox(newTextBox);

                ToSend.TextBox = newTextBox;

                if (refocus)
                {
                    ToSend.Focus();
                }
            }

            // Resetting this lets the next "typing" state be sent on the first tick after new
            // typing.
            m_LastIsTypingUpdate = DateTime.MinValue;
        }

        private void Menu_Delete_Platform_Message_Click(object sender, RoutedEventArgs e)
        {
            PlatformMessage.Visibility = Visibility.Collapsed;
            PlatformMessage.DataContext = null;
        }

        /// <summary>
        /// Back on an empty text box with a previewed attachment asks to delete it; Back itself
        /// does not set m_TextChanged. Enter sends only when the enter-key setting is stored as the
        /// string "true"; any other key marks the text as changed.
        /// </summary>
        private void ToSend_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Back)
            {
                if (ToSend.Text.Length == 0 && PlatformMessage.Visibility == Visibility.Visible && !m_ShowingDialogue)
                {
                    m_ShowingDialogue = true;

                    ShowYesNoPopup(
                        "Delete Attachment",
                        "Are you sure you want to delete this attachment?",
                        "delete",
                        "cancel",
                        () =>
                        {
                            PlatformMessage.Visibility = Visibility.Collapsed;
                            PlatformMessage.DataContext = null;

                            m_ShowingDialogue = false;
                        },
                        () =>
                        {
                            m_ShowingDialogue = false;
                        });
                }
            }
            else if (e.Key == Key.Enter)
            {
                var setting = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.ChatScreen_EnterKeySend) as string;
                if ("true".Equals(setting))
                {
                    Send_Click(sender, e);
                }
            }
            else
            {
                m_TextChanged = true;
            }
        }

        private void ToSend_LostFocus(object sender, RoutedEventArgs e)
        {
            m_HadFocus = false;
        }

        private void ToSend_GotFocus(object sender, RoutedEventArgs e)
        {
            m_HadFocus = true;
        }

        private void ProfileButton_Click(object sender, EventArgs e)
        {
            var vm = DataContext as ConvoMessagesViewModel;

            this.NavigationService.Navigate(new Uri(String.Format("/Group/{0}/{1}", vm.ConvoVM.ContactVM.IsGroup, vm.ConvoVM.Identifier), UriKind.Relative));
        }

        private void BtnSmiley_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Runs on the UI thread even when called from a task callback, and replaces any previewed
        /// attachment with a facade built from the stream.
        /// </summary>
        private void GotPicture(Stream stream, bool fromCamera)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    var vm = DataContext as ConvoMessagesViewModel;

                    PlatformMessage.DataContext = vm.CreatePlatformMessageFacadeForPicture(stream, fromCamera);
                    PlatformMessage.Visibility = Visibility.Visible;
                });
        }

        private void SmileyMenuItem_Click(object sender, EventArgs e)
        {
            ToggleSmileyBox();
        }

        /// <summary>
        /// The two trays are kept exclusive: opening the smiley tray first closes the attachment
        /// tray. FakeFocus takes focus from the text box, and m_Refocus remembers that it had focus
        /// so closing the tray can return it.
        /// </summary>
        private void ToggleSmileyBox()
        {
            if (SmileyBox.Visibility == Visibility.Visible)
            {
                CloseSmileyTray();
                FakeFocus.Focus();
            }
            else
            {
                if (AttachmentBox.Visibility == Visibility.Visible)
                {
                    ToggleAttachmentBox();
                }

                if (m_HadFocus)
                {
                    m_Refocus = true;
                }

                FakeFocus.Focus();
                SmileyBox.Visibility = Visibility.Visible;
            }
        }

        private void AttachmentMenuItem_Click(object sender, EventArgs e)
        {
            ToggleAttachmentBox();
        }

        /// <summary>
        /// Opening the attachment tray first closes the smiley tray; either way focus moves to
        /// FakeFocus.
        /// </summary>
        private void ToggleAttachmentBox()
        {
            if (AttachmentBox.Visibility == Visibility.Visible)
            {
                AttachmentBox.Visibility = Visibility.Collapsed;
                FakeFocus.Focus();
            }
            else
            {
                if (SmileyBox.Visibility == Visibility.Visible)
                {
                    ToggleSmileyBox();
                }

                FakeFocus.Focus();
                AttachmentBox.Visibility = Visibility.Visible;
            }
        }

        private bool m_Refocus = false;

        /// <summary>
        /// Stores the close time in m_LastPopupOpen and, if the text box lost focus to the tray,
        /// gives it back with the caret at the end after the tray has closed.
        /// </summary>
        private void CloseSmileyTray()
        {
            m_LastPopupOpen = DateTime.Now;
            SmileyBox.Visibility = Visibility.Collapsed;
            if (m_Refocus)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    ToSend.Focus();
                    ToSend.SelectionStart = ToSend.Text.Length;
                    ToSend.SelectionLength = 0;
                });
            }
            m_Refocus = false;
        }

        /// <summary>
        /// A press on the page content closes the smiley tray and moves focus to FakeFocus.
        /// </summary>
        private void ContentRoot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (SmileyBox.Visibility == Visibility.Visible)
            {
                CloseSmileyTray();
            }

            FakeFocus.Focus();
        }

        private void SetPlatformLoadingSpinner(bool show)
        {
            if (show)
            {
                PlatformLoadProgress.Visibility = Visibility.Visible;
                PlatformLoadProgress.IsIndeterminate = true;
            }
            else
            {
                PlatformLoadProgress.Visibility = Visibility.Collapsed;
                PlatformLoadProgress.IsIndeterminate = false;
            }
        }

        /// <summary>
        /// Saves the bytes to the media library on the UI thread under a name built from a random
        /// non-negative number; any exception from the save is discarded.
        /// </summary>
        private void WriteToLibrary(byte[] data)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    try
                    {
                        var lib = new MediaLibrary();
                        lib.SavePicture(String.Format("Fendelix-{0}.jpg", Math.Abs(new Random().Next())), data);
                    }
                    catch (Exception)
                    {
                    }
                });
        }

        private bool m_PendingCamera = false;

        /// <summary>
        /// With an attachment already previewed, the user confirms replacing it and the method runs
        /// again with the preview cleared. m_PendingCamera blocks a second camera or chooser task
        /// while one is open, and the text box stays disabled until the task completes.
        /// </summary>
        private void AttachPictureClick(bool camera)
        {
            if (PlatformMessage.Visibility == Visibility.Visible)
            {
                ShowYesNoPopup(
                    "Delete Attachment",
                    "This will replace the existing attachement.",
                    "OK",
                    "Cancel",
                    () =>
                    {
                        PlatformMessage.DataContext = null;
                        PlatformMessage.Visibility = Visibility.Collapsed;

                        AttachPictureClick(camera);
                    },
                    () => { });
                return;
            }

            FakeFocus.Focus();

            if (m_PendingCamera)
            {
                return;
            }

            SetPlatformLoadingSpinner(true);
            ToSend.IsEnabled = false;
            if (camera)
            {
                var camTask = new CameraCaptureTask();
                m_PendingCamera = true;
                camTask.Completed += (source, result) =>
                {
                    if (result.TaskResult == TaskResult.OK)
                    {
                        // The photo is copied in 4096-byte chunks both to TempConvoPic.jpg and to
                        // memStream, stopping after the first read that returns fewer bytes than
                        // the buffer.
                        var fs = new Wp7FileSystem();
                        Stream readStream = result.ChosenPhoto;
                        var memStream = new MemoryStream((int)readStream.Length);
                        fs.WriteToFile("TempConvoPic.jpg", (stream) =>
                            {
                                int rLen = 0;
                                do
                                {
                                    rLen = 0;
                                    rLen = readStream.Read(m_DataBuffer, 0, m_DataBuffer.Length);
                                    stream.Write(m_DataBuffer, 0, rLen);
                                    memStream.Write(m_DataBuffer, 0, rLen);
                                }
                                while (rLen >= m_DataBuffer.Length);
                            });

                        // On a background thread, waits one second, reads EXIF data from the
                        // in-memory copy, and then on the UI thread saves the photo to the
                        // library, rotates the file copy and re-enables input.
                        new Thread(new ThreadStart(() =>
                        {
                            Thread.Sleep(1000);
                            memStream.Seek(0, SeekOrigin.Begin);
                            var exif = ExifReader.ReadJpeg(memStream);
                            Dispatcher.BeginInvoke(delegate
                            {
                                WriteToLibrary(memStream.ToArray());

                                fs.ReadFromFile("TempConvoPic.jpg", (stream) =>
                                {
                                    RotateToOrientation(exif.Orientation, stream);
                                });
                                m_PendingCamera = false;
                                ToSend.IsEnabled = true;
                                SetPlatformLoadingSpinner(false);
                            });


                        })).Start();
                    }
                    else if (result.TaskResult == TaskResult.Cancel && NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        ShowOkPopup("Error", "You can't access the camera while connected to your PC. Please disconnect your phone and try again.");
                        m_PendingCamera = false;
                        Dispatcher.BeginInvoke(() =>
                        {
                            ToSend.IsEnabled = true;
                            SetPlatformLoadingSpinner(false);
                        });
                    }
                    else
                    {
                        m_PendingCamera = false;
                        Dispatcher.BeginInvoke(() =>
                        {
                            ToSend.IsEnabled = true;
                            SetPlatformLoadingSpinner(false);
                        });
                    }
                };
                camTask.Show();
            }
            else
            {
                var chooserTask = new PhotoChooserTask();
                m_PendingCamera = true;
                chooserTask.Completed += (source, result) =>
                {
                    if (result.TaskResult == TaskResult.OK)
                    {
                        // Copies the chosen photo into memory in 1024-byte chunks, stopping after
                        // a short read, and rewinds before attaching it with fromCamera false.
                        MemoryStream memStream = new MemoryStream();
                        byte[] buffer = new byte[1024];
                        Stream readStream = result.ChosenPhoto;
                        int rLen = 0;
                        do
                        {
                            rLen = 0;
                            rLen = readStream.Read(buffer, 0, buffer.Length);
                            memStream.Write(buffer, 0, rLen);
                        }
                        while (rLen >= buffer.Length);
                        memStream.Seek(0, SeekOrigin.Begin);
                        GotPicture(memStream, false);
                    }
                    else if (result.TaskResult == TaskResult.Cancel && NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        ShowOkPopup("Error", "You can't access your pictures while connected to your PC. Please disconnect your phone and try again.");
                    }
                    m_PendingCamera = false;
                    Dispatcher.BeginInvoke(() =>
                    {
                        ToSend.IsEnabled = true;
                        SetPlatformLoadingSpinner(false);
                    });
                };
                chooserTask.Show();
            }
        }

        /// <summary>
        /// Turns an EXIF orientation into a rotation, renders the rotated image, scales it so the
        /// longer side is 960 pixels and attaches it as a camera picture. Orientations not listed
        /// in the switch leave the angle at 0.
        /// </summary>
        private void RotateToOrientation(ExifLib.ExifOrientation orientation, Stream stream)
        {
            BitmapImage bitmap = new BitmapImage();
            bitmap.CreateOptions = BitmapCreateOptions.None;
            bitmap.SetSource(stream);

            RotateTransform transform = new RotateTransform();
            TranslateTransform translate = new TranslateTransform();
            double angle = 0;
            Image image = new Image();
            Canvas imageCanvas = new Canvas();

            int width = bitmap.PixelWidth,
                height = bitmap.PixelHeight;
            // Offset applied to the image on both axes for the two 90-degree cases: minus or plus
            // one eighth of the canvas height, zero otherwise. For a canvas 2592 high the shift is
            // 324 pixels.
            double correction = 0;
            Rect transformedBounds = new Rect(0, 0, width, height);

            switch (orientation)
            {
                case ExifOrientation.TopRight:
                    angle = 90;
                    correction = -1;
                    break;
                case ExifOrientation.TopLeft:
                    angle = 0;
                    break;
                case ExifOrientation.BottomLeft:
                    angle = -90;
                    correction = 1;
                    break;
                case ExifOrientation.BottomRight:
                    angle = 180;
                    break;
            }

            image.Source = bitmap;
            imageCanvas.Children.Add(image);

            transform.Angle = angle;

            // Rotation bounds swap width and height for 90 or -90 degrees, so a 2592 by 1944 photo
            // gives a 1944 by 2592 canvas.
            transformedBounds = transform.TransformBounds(transformedBounds);

            transform.CenterX = transformedBounds.Width / 2;
            transform.CenterY = transformedBounds.Height / 2;

            imageCanvas.Width = transformedBounds.Width;
            imageCanvas.Height = transformedBounds.Height;

            image.RenderTransform = transform;

            Canvas.SetTop(image, correction * imageCanvas.Height / 8);
            Canvas.SetLeft(image, correction * imageCanvas.Height / 8);

            // Rendering the canvas into a WriteableBitmap bakes the rotation transform into the
            // pixels.
            WriteableBitmap wBitmap = new WriteableBitmap(imageCanvas, null);

            var fs = new Wp7FileSystem();

            int scaledWidth = (int)transformedBounds.Width, scaledHeight = (int)transformedBounds.Height;

            // Keeps the aspect ratio with integer division: 1944 by 2592 becomes 720 by 960, and
            // 1600 by 1200 becomes 960 by 720.
            if (scaledWidth > scaledHeight)
            {
                scaledHeight = (scaledHeight * 960) / scaledWidth;
                scaledWidth = 960;
            }
            else
            {
                scaledWidth = (scaledWidth * 960) / scaledHeight;
                scaledHeight = 960;
            }

            // Written as a JPEG at quality 60 to RotateConvoPic.jpg, then read back so the
            // attachment comes from that file.
            fs.WriteToFile("RotateConvoPic.jpg", (destStream) =>
                {
                    wBitmap.SaveJpeg(destStream, scaledWidth, scaledHeight, 0, 60);
                });
            fs.ReadFromFile("RotateConvoPic.jpg", (readStream) =>
                {
                    GotPicture(readStream, true);
                });
        }

        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
        {
            var result = base.ArrangeOverride(finalSize);

            UpdateScrolling();

            return result;
        }

        /// <summary>
        /// When stuck at the bottom, scrolls to the end. Otherwise the offset moves by the growth
        /// in extent minus the growth in viewport: at offset 300, extent 1000 to 1400 and an
        /// unchanged viewport give 700, so the same messages stay in view after older ones are
        /// inserted above.
        /// </summary>
        private void UpdateScrolling()
        {
            if (m_StuckAtBottom)
            {
                VerticalScroll = DialogueScrollView.ExtentHeight - DialogueScrollView.ViewportHeight;
            }
            else
            {
                VerticalScroll = DialogueScrollView.VerticalOffset + (DialogueScrollView.ExtentHeight - m_LastHeight) - (DialogueScrollView.ViewportHeight - m_LastViewHeight);
            }
            m_LastViewHeight = DialogueScrollView.ViewportHeight;
            m_LastHeight = DialogueScrollView.ExtentHeight;
        }

        private void SetProfile_Tap(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Settings", UriKind.Relative));
        }

        private void GestureListener_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            Timing.Mark("Tap");
            if (SmileyBox.Visibility == Visibility.Visible)
            {
                CloseSmileyTray();
            }
        }

        private void PageRoot_Loaded(object sender, RoutedEventArgs e)
        {
            RebindScrollView();
        }

        private bool m_LoadingMore = false;

        /// <summary>
        /// Within 5 pixels of the bottom the view counts as stuck there, any other position does
        /// not. Near the top (value 20 or less), the load-more row shows "Loading..." and all
        /// remaining older messages are inserted in a posted call, after which the row is removed.
        /// </summary>
        private void sb_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var sb = sender as ScrollBar;

            m_StuckAtBottom = false;

            if (DialogueScrollView.VerticalOffset > DialogueScrollView.ExtentHeight - DialogueScrollView.ViewportHeight - 5)
            {
                m_StuckAtBottom = true;
            }

            if (!m_LoadingMore && sb.Value <= 20)
            {
                var textBlock = ((TextBlock)FindElementRecursive(LoadMoreItem, typeof(TextBlock)));
                var progress = ((PerformanceProgressBar)FindElementRecursive(LoadMoreItem, typeof(PerformanceProgressBar)));
                textBlock.Text = "Loading...";
                progress.IsIndeterminate = true;
                progress.Visibility = Visibility.Visible;
                Dispatcher.BeginInvoke(() =>
                {
                    Empty.InvalidateArrange();
                    m_LoadingMore = true;
                    LoadMore();
                    m_LoadingMore = false;
                    progress.IsIndeterminate = false;
                    DialogueListbox.Items.Remove(LoadMoreItem);
                });
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree for the first element whose type equals targetType
        /// exactly; subclasses do not match, and null comes back when nothing matches.
        /// </summary>
        private UIElement FindElementRecursive(FrameworkElement parent, Type targetType)
        {
            //If I found the element I want to return it because he has already found correct one
            //or there is no correct element and it will be return null

            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            UIElement element = null;

            if (childCount > 0)
            {
                for (int i = 0; i < childCount; i++)
                {
                    object child = VisualTreeHelper.GetChild(parent, i);
                    if (child.GetType() == targetType)
                    {
                        return child as UIElement;
                    }
                    else
                    {
                        element = FindElementRecursive(VisualTreeHelper.GetChild(parent, i) as FrameworkElement, targetType);
                        if (element != null)
                        {
                            return element;
                        }
                    }
                }
            }
            return element;
        }
    }
}
