/*
 * Draws one sent chat message as a coloured bubble with a timestamp, a delivery-receipt icon, and
 * body text in which smiley codes become inline elements. Init binds the bubble to a MessageFacade
 * and subscribes to its property changes, so the receipt icon follows later "Receipt" updates. For
 * platform messages, Init also embeds a PlatformMessage panel and forwards its taps through the
 * OnClicked and OnForwardClicked events. Tapping a vertical bubble builds two storyboards on first
 * use; they reveal the timestamp, wait a second and hide it again, and m_CanAnimate stops a second
 * tap from restarting the sequence midway.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.ViewModel;
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;

namespace Fendelix.Phone.ViewComponents
{
    public partial class OutgoingConvoBubble : ConvoBubble
    {
        public static int arrangeCalls = 0;
        public static int measureCalls = 0;

        /// <summary>
        /// Storyboard 1 reveals the timestamp wrapper and storyboard 2 hides it. SetupAnimation
        /// builds both once.
        /// </summary>
        Storyboard m_Storyboard1;
        Storyboard m_Storyboard2;
        /// <summary>
        /// True only while no reveal-and-hide cycle is running. It is set when the storyboards are
        /// built and again when the hide finishes.
        /// </summary>
        bool m_CanAnimate = false;
        bool m_AnimationSetup = false;

        // Delegate function for Clicked events
        public delegate void Clicked(MessageFacade msg);

        // Clicked event
        public event Clicked OnClicked;

        public event Clicked OnForwardClicked;

        public OutgoingConvoBubble()
        {
            IAsyncResult _allinit = Timing.BeginMeasure("Bubble initialize");

            InitializeComponent();

            Timing.EndMeasure(_allinit);
        }

        /// <summary>
        /// Chains to the parameterless constructor, so InitializeComponent runs before Init touches
        /// the named controls.
        /// </summary>
        public OutgoingConvoBubble(MessageFacade msg)
            : this()
        {
            IAsyncResult _allinit = Timing.BeginMeasure("Bubble init");

            this.Init(msg);
            Timing.EndMeasure(_allinit);
			SizeChanged += new SizeChangedEventHandler(OutgoingConvoBubble_SizeChanged);
        }

		void OutgoingConvoBubble_SizeChanged(object sender, SizeChangedEventArgs e)
		{
		}
       

        // Apply template override
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

        }

        // Arrange Override
        protected override Size ArrangeOverride(Size finalSize)
        {
            // Timing.Mark records each layout pass, and the base layout result is returned
            // unchanged.
            Timing.Mark("Arrange");
            return base.ArrangeOverride(finalSize);
        }

        // Measure Override
        protected override Size MeasureOverride(Size availableSize)
        {
            Timing.Mark("Measure");
            return base.MeasureOverride(availableSize);
        }

        // A function to Init the bubble
        public void Init(MessageFacade msg)
        {
            this.DataContext = msg;

            // the timestamp
            this.TimestampText.Text = msg.Timestamp.ToString("h:mm tt");
            // The handler is queued onto the Dispatcher because the receipt image may only be
            // changed on the UI thread. Only "Receipt" changes are acted on; other properties are
            // ignored.
            msg.PropertyChanged +=
                delegate(object sender, System.ComponentModel.PropertyChangedEventArgs e)
                {
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        if ("Receipt".Equals(e.PropertyName))
                        {
                            this.ChangeReceipt(msg.Receipt);
                        }
                    });
                };

            // colour
            this.Backdrop.Background = new SolidColorBrush(BubbleColor.CurrentColor.Background);
            // Each brush is built from BubbleColor.CurrentColor at init time, so a later colour
            // change does not repaint bubbles that already exist.
            this.Tail.Background = new SolidColorBrush(BubbleColor.CurrentColor.Background);
            this.Shadow.Background = new SolidColorBrush(BubbleColor.CurrentColor.Shadow);

            // the receipt
            this.ChangeReceipt(msg.Receipt);
            // An empty or null body collapses the text block.
            this.BodyText.Visibility = string.IsNullOrEmpty(msg.Body) ? Visibility.Collapsed : Visibility.Visible;
            
            // the body
            IAsyncResult _parsebody = Timing.BeginMeasure("Smiley");
            // Smileys are sized two units above the body font. When ParseToInlines returns false,
            // the body is added as one plain Run instead.
            if (!SmileyParser.Instance.ParseToInlines(msg.Body, this.BodyText.FontSize + 2, this.BodyTextInline.Inlines))
            {
                this.BodyTextInline.Inlines.Add(new Run { Text = msg.Body });
            }
            Timing.EndMeasure(_parsebody);

            if (msg.IsPlatformMessage)
            {
                // A platform message gets a PlatformMessage panel capped at 380 wide. When an
                // image is available, the info panel shrinks by the image size plus 30: with
                // ImageMaxSize 100 it gets 380 - 130 = 250, and without an image it gets the full
                // 380.
                PlatformMessage pfmsg = new PlatformMessage();
                pfmsg.MaxWidth = 380;

                pfmsg.AppInfoPanel.Width = 380 - ((msg.ImageAvailable) ? msg.ImageMaxSize + 30 : 0);
                pfmsg.DataContext = msg;

                // The panel is inserted at index 1, after the backdrop's first child, and the
                // backdrop turns horizontal. OnBackdropTap checks this orientation, so platform
                // bubbles do not animate the timestamp.
                this.Backdrop.Children.Insert(1, pfmsg);
                Backdrop.Orientation = Orientation.Horizontal;
                // The handlers read DataContext at tap time, so they report whatever message the
                // bubble is bound to at that moment.
                pfmsg.OnContentTap += () => {
                    if (OnClicked != null)
                        OnClicked(this.DataContext as MessageFacade);
                };
                pfmsg.OnForwardTap += () =>
                {
                    if (OnForwardClicked != null)
                        OnForwardClicked(this.DataContext as MessageFacade);
                };
            }
        }

        /// <summary>
        /// These static images are created once and shared by every bubble, not once per instance.
        /// </summary>
        private static BitmapImage ReceiptSending = new BitmapImage(new Uri("/images/ConversationScreen/ConvoSending.png", UriKind.Relative));
        private static BitmapImage ReceiptS = new BitmapImage(new Uri("/images/ConversationScreen/ConvoS.png", UriKind.Relative));
        private static BitmapImage ReceiptP = new BitmapImage(new Uri("/images/ConversationScreen/ConvoLD.png", UriKind.Relative));
        private static BitmapImage ReceiptD = new BitmapImage(new Uri("/images/ConversationScreen/ConvoD.png", UriKind.Relative));
        private static BitmapImage ReceiptR = new BitmapImage(new Uri("/images/ConversationScreen/ConvoR.png", UriKind.Relative));
        private static BitmapImage ReceiptE = new BitmapImage(new Uri("/images/ConversationScreen/ConvoE.png", UriKind.Relative));

        private void ChangeReceipt(string receipt)
        {
            BitmapImage source =  null;
            // Maps the receipt code to its icon. Any other value, including null, falls to default
            // and leaves a null source, which clears the icon.
            switch (receipt)
            {
                case "...":
                    source = ReceiptSending;
                    break;
                case "S":
                    source = ReceiptS;
                    break;
                case "P":
                    source = ReceiptP;
                    break;
                case "D":
                    source = ReceiptD;
                    break;
                case "R":
                    source = ReceiptR;
                    break;
                case "X":
                    source = ReceiptE;
                    break;
                default:
                    break;
            }
            this.Receipt.Source = source;

        }

        private void CopyBubbleMenuClick(object sender, RoutedEventArgs e)
        {
           MessageFacade msg = this.DataContext as MessageFacade;
            // This assumes DataContext is still the MessageFacade set in Init. An image-only
            // message has no body, and Clipboard.SetText rejects null.
            if (msg.Body != null)
                Clipboard.SetText(msg.Body);
        }

        #region Animation Code

        #region Setup

        private void SetupAnimation()
        {
            this.m_Storyboard1 = new Storyboard();
            this.m_Storyboard2 = new Storyboard();

            // Size in pixels that the timestamp wrapper grows to: the width when the backdrop is
            // vertical, the height otherwise.
            double width = 80;
            double height = 50;


            DoubleAnimation timestampopac1 = new DoubleAnimation();
            timestampopac1.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 250));
            timestampopac1.From = 0;
            timestampopac1.To = 1;
            Storyboard.SetTarget(timestampopac1, this.TimestampWrapper);
            Storyboard.SetTargetProperty(timestampopac1, new PropertyPath("Opacity"));
            this.m_Storyboard1.Children.Add(timestampopac1);


            // The orientation check is evaluated once here, so the direction is
            // fixed when the animation is first built.
            if (Backdrop.Orientation == Orientation.Vertical)
            {

                DoubleAnimation timestampwidth1 = new DoubleAnimation();
                timestampwidth1.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 250));
                timestampwidth1.From = 0;
                timestampwidth1.To = width;
                Storyboard.SetTarget(timestampwidth1, this.TimestampWrapper);
                Storyboard.SetTargetProperty(timestampwidth1, new PropertyPath("Width"));
                this.m_Storyboard1.Children.Add(timestampwidth1);
            }
            else
            {
                DoubleAnimation timestampheight1 = new DoubleAnimation();
                timestampheight1.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 250));
                timestampheight1.From = 0;
                timestampheight1.To = height;
                Storyboard.SetTarget(timestampheight1, this.TimestampWrapper);
                Storyboard.SetTargetProperty(timestampheight1, new PropertyPath("Height"));
                this.m_Storyboard1.Children.Add(timestampheight1);
            }

            DoubleAnimation timestampopac2 = new DoubleAnimation();
            timestampopac2.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 250));
            timestampopac2.From = 1;
            timestampopac2.To = 0;
            Storyboard.SetTarget(timestampopac2, this.TimestampWrapper);
            Storyboard.SetTargetProperty(timestampopac2, new PropertyPath("Opacity"));
            this.m_Storyboard2.Children.Add(timestampopac2);

            if (Backdrop.Orientation == Orientation.Vertical)
            {

                DoubleAnimation timestampwidth2 = new DoubleAnimation();
                timestampwidth2.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 250));
                timestampwidth2.From = width;
                timestampwidth2.To = 0;
                Storyboard.SetTarget(timestampwidth2, this.TimestampWrapper);
                Storyboard.SetTargetProperty(timestampwidth2, new PropertyPath("Width"));
                this.m_Storyboard2.Children.Add(timestampwidth2);
            }
            else
            {
                DoubleAnimation timestampheight2 = new DoubleAnimation();
                timestampheight2.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 250));
                timestampheight2.From = height;
                timestampheight2.To = 0;
                Storyboard.SetTarget(timestampheight2, this.TimestampWrapper);
                Storyboard.SetTargetProperty(timestampheight2, new PropertyPath("Height"));
                this.m_Storyboard2.Children.Add(timestampheight2);
            }

            // Lets the first tap start storyboard 1 once setup is done.
            m_CanAnimate = true;
           
            // After the reveal, a one-shot DispatcherTimer waits 1 second, starts the hide
            // storyboard and stops itself. The full cycle is 250 ms in, a 1 s hold and 250 ms out.
            m_Storyboard1.Completed += (object o, EventArgs e) =>
                {
                    System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
                    timer.Interval = new TimeSpan(0, 0, 1);
                    timer.Tick += (object o2, EventArgs e2) =>
                    {
                        Dispatcher.BeginInvoke(() =>
                            {
                                this.m_Storyboard2.Begin();
                            });
                        timer.Stop();
                    };
                    timer.Start();
                };
            // Animation is re-enabled only here, so the whole reveal, hold and hide cycle must
            // finish before another tap has any effect. The wrapper is collapsed once it has faded
            // to zero.
            m_Storyboard2.Completed += (object o, EventArgs e) =>
                {
                    m_CanAnimate = true;
                    TimestampWrapper.Visibility = Visibility.Collapsed;
                };

            m_AnimationSetup = true;
        }

        #endregion

        private void OnBackdropTap(object sender, RoutedEventArgs e)
        {
            if (Backdrop.Orientation == Orientation.Vertical)
            {
                // The storyboards are built on the first qualifying tap, not in the constructor.
                if (!m_AnimationSetup)
                {
                    SetupAnimation();
                }

                if (m_CanAnimate)
                {
                    // The wrapper is made visible before the reveal because storyboard 2 leaves it
                    // collapsed.
                    this.TimestampWrapper.Visibility = Visibility.Visible;
                    m_Storyboard1.Begin();
                    m_CanAnimate = false;
                }
            }
        }

        

        #endregion
    }
}
