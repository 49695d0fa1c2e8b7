/*
 * Code-behind for a conversation bubble that shows an incoming message. Init binds a
 * MessageFacade, fills the timestamp and body (with emoji inlines where the parser finds them),
 * and, for platform messages, adds a PlatformMessage panel that switches the bubble to a
 * horizontal layout. Taps are forwarded to subscribers through the OnClicked, OnForwardClicked and
 * OnDisplayPicClicked events. Tapping a vertical bubble plays a two-storyboard animation that
 * reveals the timestamp, holds it for a second, then hides it again; its storyboards are built on
 * the first tap.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.ViewModel;

namespace Fendelix.Phone.ViewComponents
{
    public partial class IncomingConvoBubble : ConvoBubble
    {
        /// <summary>
        /// Each handler receives the bubble's current DataContext, cast to MessageFacade.
        /// </summary>
        public delegate void Clicked(MessageFacade msg);

        public event Clicked OnClicked;
        public event Clicked OnForwardClicked;

        public delegate void DisplayPicClicked(MessageFacade msg);
        public event DisplayPicClicked OnDisplayPicClicked;

        // Intention: Create new convo bubble wth data context. Unfortunately databinding does not work automatically in ctor. Use the explicit ctor, Init().
        public IncomingConvoBubble()
        {
            InitializeComponent();
        }

        public IncomingConvoBubble(MessageFacade msg, BitmapImage displayPic) : this()
        {
            Init(msg, displayPic);
        }

        /// <summary>
        /// The parameterless constructor does not bind data, so a bubble built that way must have
        /// Init called before it shows anything. displayPic is not used in this method.
        /// </summary>
        public void Init(MessageFacade msg, BitmapImage displayPic)
        {
            // Init drops any OnClicked subscribers, so handlers must be attached after Init. This
            // includes bubbles built with the two-argument constructor. OnForwardClicked and
            // OnDisplayPicClicked are left as they are.
            OnClicked = null;
            DataContext = msg;

            // "h:mm tt" gives a 12-hour time such as "3:07 PM".
            TimestampText.Text = msg.Timestamp.ToString("h:mm tt");
            BodyText.Visibility = string.IsNullOrEmpty(msg.Body)? Visibility.Collapsed : Visibility.Visible;

            // The emoji size is the body font size plus 2 points. When the parser reports no
            // emoji, the whole body is added as a single plain Run instead.
            var hasEmoji = SmileyParser.Instance.ParseToInlines(msg.Body, BodyText.FontSize + 2, BodyTextInline.Inlines);
            if (hasEmoji == false)
            {
                BodyTextInline.Inlines.Add(new Run() { Text = msg.Body });
            }

            // HACK
            if (msg.IsPlatformMessage)
            {
                // Platform messages get an extra panel; the backdrop's child at index 0 stays
                // first and the panel goes directly after it.
                var pm = new PlatformMessage();
                pm.MaxWidth = 380;
                // The app info panel shares the 380-pixel width with the image. With an image of
                // ImageMaxSize 100, it gets 380 - (100 + 30) = 250; without an image, it gets the
                // full 380.
                pm.AppInfoPanel.Width = 380 - (msg.ImageAvailable ? (msg.ImageMaxSize + 30) : 0);
                pm.DataContext = msg;
                Backdrop.Children.Insert(1, pm);
                // A horizontal backdrop also turns off the timestamp animation, because
                // OnBackdropTap acts only on a vertical one.
                Backdrop.Orientation = System.Windows.Controls.Orientation.Horizontal;
                // These handlers read DataContext when the tap happens, not when the bubble was
                // built, so they report whatever message is bound at that moment.
                pm.OnContentTap += () =>
                {
                    if (OnClicked != null)
                        OnClicked(this.DataContext as MessageFacade);
                };
                pm.OnForwardTap += () =>
                {
                    if (OnForwardClicked != null)
                        OnForwardClicked(this.DataContext as MessageFacade);
                }; 
            }
        }

        /// <summary>
        /// Both layout overrides only record a timing mark and then use the base layout unchanged.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            Core.Helpers.Timing.Mark("IncomingArrange");

            return base.ArrangeOverride(finalSize);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            Core.Helpers.Timing.Mark("IncomingMeasure");
            
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// Raises OnDisplayPicClicked with the bound message, which is null if the DataContext is
        /// not a MessageFacade.
        /// </summary>
        private void DisplayPicClick(object sender, MouseEventArgs e)
        {
            var msg = DataContext as MessageFacade;
            if (OnDisplayPicClicked != null)
                OnDisplayPicClicked(msg);
        }

        private void CopyBubbleMenuClick(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as MessageFacade;
            // An image-only message has no body, and Clipboard.SetText rejects null.
            if (vm.Body != null)
                Clipboard.SetText(vm.Body);
        }

        /// <summary>
        /// Storyboard1 reveals the timestamp and Storyboard2 hides it. m_CanAnimate blocks a new
        /// reveal until the hide finishes, and m_AnimationSetup makes sure SetupAnimation runs only
        /// once.
        /// </summary>
        Storyboard m_Storyboard1;
        Storyboard m_Storyboard2;
        Boolean m_CanAnimate;
        Boolean m_AnimationSetup;

        /// <summary>
        /// Builds both storyboards, each running for 250 ms and targeting TimestampWrapper.
        /// Storyboard1 fades the opacity from 0 to 1 while growing one dimension from 0.
        /// Storyboard2 reverses both. Their Completed handlers chain them: reveal, a one-second
        /// hold, then hide.
        /// </summary>
        private void SetupAnimation()
        {

            m_Storyboard1 = new Storyboard();
            m_Storyboard2 = new Storyboard();

            // Setup the Timestamp picker to fade in

            double widthTo = 80.0;
            double heightTo = 50.0;

            DoubleAnimation animationOpacity = new DoubleAnimation();
            animationOpacity.Duration = new TimeSpan(0, 0, 0, 0, 250);
            animationOpacity.From = 0.0;
            animationOpacity.To = 1.0;
            Storyboard.SetTarget(animationOpacity, TimestampWrapper);
            Storyboard.SetTargetProperty(animationOpacity, new PropertyPath("Opacity"));
            m_Storyboard1.Children.Add(animationOpacity);

            // The orientation is read once, at setup time. A vertical backdrop animates the width
            // up to 80 pixels; any other animates the height up to 50.
            if (Backdrop.Orientation == System.Windows.Controls.Orientation.Vertical)
            {
                DoubleAnimation animationWidth = new DoubleAnimation();
                animationWidth.Duration = new TimeSpan(0, 0, 0, 0, 250);
                animationWidth.From = 0.0;
                animationWidth.To = widthTo;
                Storyboard.SetTarget(animationWidth, TimestampWrapper);
                Storyboard.SetTargetProperty(animationWidth, new PropertyPath("Width"));
                m_Storyboard1.Children.Add(animationWidth);
            }
            else
            {
                DoubleAnimation animationHeight = new DoubleAnimation();
                animationHeight.Duration = new TimeSpan(0, 0, 0, 0, 250);
                animationHeight.From = 0.0;
                animationHeight.To = heightTo;
                Storyboard.SetTarget(animationHeight, TimestampWrapper);
                Storyboard.SetTargetProperty(animationHeight, new PropertyPath("Height"));
                m_Storyboard1.Children.Add(animationHeight);
            }
            
            DoubleAnimation animationOpacity2 = new DoubleAnimation();
            animationOpacity2.Duration = new TimeSpan(0, 0, 0, 0, 250);
            animationOpacity2.From = 1.0;
            animationOpacity2.To = 0.0;
            Storyboard.SetTarget(animationOpacity2, TimestampWrapper);
            Storyboard.SetTargetProperty(animationOpacity2, new PropertyPath("Opacity"));
            m_Storyboard2.Children.Add(animationOpacity2);

            if (Backdrop.Orientation == System.Windows.Controls.Orientation.Vertical)
            {
                DoubleAnimation animationWidth2 = new DoubleAnimation();
                animationWidth2.Duration = new TimeSpan(0, 0, 0, 0, 250);
                animationWidth2.From = widthTo;
                animationWidth2.To = 0.0;
                Storyboard.SetTarget(animationWidth2, TimestampWrapper);
                Storyboard.SetTargetProperty(animationWidth2, new PropertyPath("Width"));
                m_Storyboard2.Children.Add(animationWidth2);
            }
            else
            {
                DoubleAnimation animationHeight2 = new DoubleAnimation();
                animationHeight2.Duration = new TimeSpan(0, 0, 0, 0, 250);
                animationHeight2.From = heightTo;
                animationHeight2.To = 0.0;
                Storyboard.SetTarget(animationHeight2, TimestampWrapper);
                Storyboard.SetTargetProperty(animationHeight2, new PropertyPath("Height"));
                m_Storyboard2.Children.Add(animationHeight2);
            }

            // This allows the first tap to play; later taps are re-enabled only when Storyboard2
            // completes.
            m_CanAnimate = true;

            // A one-shot DispatcherTimer holds the timestamp on screen for one second before
            // starting the hide. The timer stops itself on its first tick, so Storyboard2 starts
            // only once per reveal.
            m_Storyboard1.Completed += delegate(object o, EventArgs e)
            {
                var dt = new System.Windows.Threading.DispatcherTimer();
                dt.Interval = new TimeSpan(0, 0, 1);
                dt.Tick += delegate(object o2, EventArgs e2)
                {
                    this.Dispatcher.BeginInvoke(delegate()
                    {
                        m_Storyboard2.Begin();
                    });
                    dt.Stop();
                };
                dt.Start();
            };

            // Collapsing the wrapper after the fade-out stops it from taking layout space, and it
            // re-enables the next reveal. A full cycle takes about 250 ms + 1 s + 250 ms.
            m_Storyboard2.Completed += delegate(object o, EventArgs e)
            {
                m_CanAnimate = true;

                TimestampWrapper.Visibility = Visibility.Collapsed;
            };
            
            m_AnimationSetup = true;
        }

        /// <summary>
        /// Acts only on a vertical backdrop. The storyboards are built on the first tap, and taps
        /// that arrive during a running reveal-and-hide cycle are ignored.
        /// </summary>
        private void OnBackdropTap(object sender, RoutedEventArgs e)
        {
            if (Backdrop.Orientation == System.Windows.Controls.Orientation.Vertical)
            {
                if(m_AnimationSetup != true)
                {
                    SetupAnimation();
                }

                if (m_CanAnimate == true)
                {
                    // The wrapper must be made visible before the fade-in starts, because
                    // Storyboard2 collapses it at the end of each cycle.
                    TimestampWrapper.Visibility = Visibility.Visible;
                    m_Storyboard1.Begin();
                    m_CanAnimate = false;
                }


            }
        }


    }
}
