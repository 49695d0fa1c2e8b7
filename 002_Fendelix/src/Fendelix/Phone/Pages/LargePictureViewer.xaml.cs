/*
 * Shows one picture full screen with pinch zoom, displaying a thumbnail first and swapping in the
 * full-size image once it is available. Query keys "local" and "web" select a content image that
 * comes from the view model cache or from a queued WebTask, while "mode" and "JidUrl" select a
 * contact's or the user's own profile picture loaded through a BitmapImage URI. SetupImage sizes
 * Display from the image, and InitSize fits it to the screen and sets the zoom bounds that the
 * pinch handlers clamp against. m_ActiveTask links navigation to the network callback, so a result
 * arriving after the page is left is ignored. The raw bytes kept in data are what the menu item
 * writes to the media library.
 */
using System;
using Fendelix.Phone.Views;
using Microsoft.Phone.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using Fendelix.Phone.ViewModel;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;
using System.IO;
using Microsoft.Xna.Framework.Media;
using Fendelix.Phone.Platform;
using Fendelix.Phone.Core.Net;

namespace Fendelix.Phone.Pages
{
    public partial class LargePictureViewer : PopupPhoneApplicationPage
    {
        /// <summary>
        /// Pinch state captured in OnPinchStarted; every delta is measured against these snapshots
        /// rather than accumulated step by step.
        /// </summary>
        private double originalDistance = 0;
        private double originalWidth;
        private double originalHeight;
        private double originalSx;
        private double originalSy;
        private System.Windows.Point center;
        /// <summary>
        /// The web task whose state changes are acted on; OnNavigatedFrom clears it.
        /// </summary>
        private WebTask m_ActiveTask;

        /// <summary>
        /// Zoom bounds for Display; InitSize replaces these defaults whenever an image is set up.
        /// </summary>
        private double maximumHeight = 2000;
        private double maximumWidth = 2000;
        private double minimumHeight = 150;
        private double minimumWidth = 150;

        /// <summary>
        /// Encoded bytes of the full-size image, from the view model or the network response; the
        /// save menu item does nothing while this is null.
        /// </summary>
        private byte[] data;

        public LargePictureViewer() 
        {
            InitializeComponent();

            Display.ImageOpened += (o, e) =>
            {
                var source = Display.Source;
            };
        }

        /// <summary>
        /// Starts Display at the bitmap's pixel size, falling back to 400x400 when PixelWidth is 0
        /// (not yet decoded) so InitSize never divides by zero, then fits it to the screen.
        /// </summary>
        protected void SetupImage(BitmapImage img)
        { 
            double width = 0;
            double height = 0;
            if (img.PixelWidth == 0)
            {
                width = 400;
                height = 400;
            }
            else
            {
                width = img.PixelWidth;
                height = img.PixelHeight;
            }
            
            this.Display.Width = width;
            this.Display.Height = height;
            InitSize();
        }

        #region Event Handlers
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (NavigationContext.QueryString.ContainsKey("local") &&
                NavigationContext.QueryString.ContainsKey("web"))
            {
                var contentid = NavigationContext.QueryString["local"];
                string image = NavigationContext.QueryString["web"];
                // An empty "web" value means there is no network fallback for this image.
                if (!string.Empty.Equals(image))
                {
                    image = System.Net.HttpUtility.UrlDecode(image);
                }

                var vm = ViewModelLocator.MainStatic.GetImageViewModel();

                // The thumbnail goes up first so something is visible while the full-size image is
                // looked up or downloaded.
                var thumb = vm.Cache.GetThumbnail(contentid);
                if (thumb != null)
                {
                    SetupImage(thumb);
                    Display.Source = thumb;
                }

                var data = vm.GetData(contentid);
                var fullSize = vm.GetImage(contentid);
                if (data != null)
                {
                    this.data = data;
                }

                // A cached full-size image replaces the thumbnail at once and the loading
                // indicator is hidden.
                if (fullSize != null)
                {
                    // Large image is cached
                    Display.Source = fullSize;
                    SetupImage(fullSize);
                    Loading.IsIndeterminate = false;
                    Loading.Visibility = System.Windows.Visibility.Collapsed;
                }
                else if (!string.Empty.Equals(image))
                {
                    // Large image will come from network
                    fullSize = new BitmapImage();
                    // None makes the bitmap decode as soon as its source is set, so PixelWidth is
                    // ready when SetupImage runs.
                    fullSize.CreateOptions = BitmapCreateOptions.None;

                    WebTask task = new WebTask(new Uri(image), null, "GET", 5);
                    
                
                    task.OnStateChanged += delegate(
                        WebTask sender, 
                        WebTask.State state,
                        string description
                    )
                    {
                        
                        // Callbacks are ignored once the page has been left (m_ActiveTask is null)
                        // or another task has replaced this one.
                        if (m_ActiveTask != null && m_ActiveTask == task)
                        {
                            if (state == WebTask.State.STATE_COMPLETE)
                            {
                                // only save/cache full size images
                                vm.Cache.SaveLargePicture(contentid, task.ResponseData);

                                // UI changes are marshalled to the dispatcher because the task
                                // reports state on its own thread.
                                Dispatcher.BeginInvoke(() =>
                                {
                                    this.data = task.ResponseData;
                                    fullSize.SetSource(new MemoryStream(task.ResponseData));
                                    Display.Source = fullSize;
                                    SetupImage(fullSize);
                                    Loading.IsIndeterminate = false;
                                    Loading.Visibility = System.Windows.Visibility.Collapsed;
                                });
                            }
                            else if (state == WebTask.State.STATE_FAILED)
                            {
                                // update UI immedietly                            
                                Dispatcher.BeginInvoke(() =>
                                {
                                    Loading.IsIndeterminate = false;
                                    Loading.Visibility = System.Windows.Visibility.Collapsed;
                                    ShowOkPopup("ERROR", "Unable to retrieve image.");
                                });
                            }
                        }
                    };

                    // Assigned before enqueueing so that even a fast completion passes the
                    // m_ActiveTask check.
                    m_ActiveTask = task;
                    ViewModelLocator.MainStatic.WebTasks.Enqueue(task);
                
                 }
                else
                {
                    // No cached copy and no network fallback: only the thumbnail is shown.
                    Loading.IsIndeterminate = false;
                    Loading.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            else if (NavigationContext.QueryString.ContainsKey("mode") &&
                    NavigationContext.QueryString.ContainsKey("JidUrl"))
            {

                // Profile pictures hide the application bar, so no save item is offered for them.
                ApplicationBar.IsVisible = false;
                string mode = NavigationContext.QueryString["mode"];
                string jidOrUrl = NavigationContext.QueryString["JidUrl"];

                var thumb = new BitmapImage();
                var fullSize = new BitmapImage();
                Uri fullSizeUri = null;
                // A mode other than "other" or "self" leaves fullSizeUri null and shows an empty
                // bitmap.
                if ("other".Equals(mode))
                {
                    var contact = ViewModelLocator.MainStatic.ContactsManagerVM.GetContactViewModel(jidOrUrl);
                    thumb = contact.DisplayPicThumb;
                    fullSizeUri = new Uri(contact.DisplayPicOrigUrl);
                }
                else if ("self".Equals(mode))
                {
                    thumb = ViewModelLocator.MainStatic.ProfilePicManager.GetSelfProfilePic(jidOrUrl);
                    var random = new Random();
                    // The random ts parameter makes each request URL different, so a previously
                    // cached response is not reused.
                    fullSizeUri = new Uri(jidOrUrl + "/orig.jpg?ts=" + Math.Abs(random.Next()));
                }

                fullSize.CreateOptions = BitmapCreateOptions.None;
                fullSize.UriSource = fullSizeUri;

                SetupImage(thumb);
                Display.Source = thumb;

                // A bitmap that already has pixels is finished now; otherwise the swap waits for
                // DownloadProgress to report 100.
                if (fullSize.PixelWidth != 0)
                {
                    FinishedLoading(fullSize);
                }
                else
                {
                    fullSize.DownloadProgress += delegate(object o, DownloadProgressEventArgs progress)
                    {
                        if (progress.Progress == 100)
                        {
                            FinishedLoading(fullSize);
                        }
                    };
                    fullSize.ImageFailed += delegate(object sender, System.Windows.ExceptionRoutedEventArgs routedArgs)
                    {
                        // On failure only the indicator is hidden; the thumbnail stays on screen.
                        Loading.IsIndeterminate = false;
                        Loading.Visibility = System.Windows.Visibility.Collapsed;
                    };
                }
            }
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Clearing the active task turns any pending network callback into a no-op.
            m_ActiveTask = null;
        }

        /// <summary>
        /// Swaps in the full-size image only if it decoded to a nonzero width, but hides the
        /// loading indicator in every case.
        /// </summary>
        private void FinishedLoading(BitmapImage fullSize)
        {
            if (fullSize != null && fullSize.PixelWidth > 0)
            {
                Display.Source = fullSize;
                SetupImage(fullSize);
            }
            Loading.IsIndeterminate = false;
            Loading.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void InitSize()
        {
            // All three landscape values use an 800x480 screen; anything else is treated as
            // portrait 480x800.
            if (Orientation == PageOrientation.Landscape || Orientation == PageOrientation.LandscapeLeft || Orientation == PageOrientation.LandscapeRight)
            {
                InitSize(800, 480);
            }
            else
            {
                InitSize(480, 800);
            }
        }
        /// <summary>
        /// Scales Display uniformly to fit the screen: if scaling to full width keeps the height
        /// inside the screen, width decides, otherwise height does. Example: a 1600x1200 image in
        /// portrait gives 480/1600*1200 = 360 &lt; 800, so s = 0.3 and Display becomes 480x360.
        /// Because it reads the current Display size, calling it again after a zoom refits the
        /// image.
        /// </summary>
        private void InitSize(int width, int height)
        {
            double s = 1;
            if (width / Display.Width * Display.Height < height)
            {
                s = width / Display.Width;
            }
            else
            {
                s = height / Display.Height;
            }
            Display.Width *= s;
            Display.Height *= s;

            // The fitted size becomes the smallest zoom, so pinching in never shrinks below a
            // full-screen fit.
            minimumWidth = Display.Width;
            minimumHeight = Display.Height;

            // The longer side is capped at 2000 and the other keeps the aspect ratio; for 480x360
            // that gives 2000x1500.
            if (Display.Width > Display.Height)
            {
                maximumWidth = 2000;
                maximumHeight = (maximumWidth / Display.Width) * Display.Height;
            }
            else
            {
                maximumHeight = 2000;
                maximumWidth = (maximumHeight / Display.Height) * Display.Width;
            }
        }

        /// <summary>
        /// Records finger distance, their midpoint, the scroll offsets and the image size at the
        /// start of the pinch.
        /// </summary>
        void OnPinchStarted(object sender, PinchStartedGestureEventArgs e)
        {
            System.Windows.Point point1 = e.GetPosition(this.LayoutRoot, 0);
            System.Windows.Point point2 = e.GetPosition(this.LayoutRoot, 1);

            originalDistance = System.Math.Sqrt(System.Math.Pow(point1.X - point2.X, 2) + System.Math.Pow(point1.Y - point2.Y, 2));

            center = new System.Windows.Point((point1.X + point2.X) / 2.0, (point1.Y + point2.Y) / 2.0);

            originalSx = ScrollView.HorizontalOffset;
            originalSy = ScrollView.VerticalOffset;

            originalWidth = Display.Width;
            originalHeight = Display.Height;
        }

        void OnPinchDelta(object sender, PinchGestureEventArgs e)
        {
            System.Windows.Point p1 = e.GetPosition(this.LayoutRoot, 0);
            System.Windows.Point p2 = e.GetPosition(this.LayoutRoot, 1);
            double distance = System.Math.Sqrt(System.Math.Pow(p1.X - p2.X, 2) + System.Math.Pow(p1.Y - p2.Y, 2));

            // No change in distance means no resize and no scroll update.
            if (distance == this.originalDistance)
            {
                return;
            }

            // Scale grows linearly with how far the fingers moved: 100 pixels apart gives 1.5, and
            // closing by 100 divides the size by 1.5.
            double scale = 1 + System.Math.Abs(distance - originalDistance) / 200;

            if (distance < originalDistance)
            {
                // A shrink that would pass either minimum snaps to the minimum size, whose aspect
                // ratio matches the fitted image.
                if (originalHeight / scale >= minimumHeight && originalWidth / scale >= minimumWidth)
                {
                    this.Display.Height = originalHeight / scale;
                    this.Display.Width = originalWidth / scale;
                }
                else
                {
                    this.Display.Height = minimumHeight;
                    this.Display.Width = minimumWidth;
                }
            }
            else if (distance > originalDistance)
            {
                // Growth past either maximum snaps to the maximum size, which InitSize computed
                // with the same aspect ratio.
                if (originalHeight * scale <= maximumHeight && originalWidth * scale <= maximumWidth)
                {
                    this.Display.Height = originalHeight * scale;
                    this.Display.Width = originalWidth * scale;
                }
                else
                {
                    this.Display.Height = maximumHeight;
                    this.Display.Width = maximumWidth;
                }
            }

            // Keeps the content point under the pinch midpoint fixed: its content coordinate is
            // scaled by the size ratio, then the screen position is subtracted. Example: center.X
            // 240, originalSx 0, width 480 to 960 gives 240*2 - 240 = 240.
            double offsetX = (center.X + originalSx) * this.Display.Width / originalWidth - center.X;
            double offsetY = (center.Y + originalSy) * this.Display.Height / originalHeight - center.Y;

            this.ScrollView.ScrollToHorizontalOffset(offsetX);
            this.ScrollView.ScrollToVerticalOffset(offsetY);
        }

        private void ApplicationBarMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (data != null)
                {
                    MediaLibrary library = new Microsoft.Xna.Framework.Media.MediaLibrary();
                    MemoryStream stream = new MemoryStream(data);
                    // The file name comes from the hash of the "local" value, so the same content
                    // always gets the same name.
                    library.SavePicture(String.Format("Fendelix-{0}.jpg", Math.Abs(NavigationContext.QueryString["local"].GetHashCode())), stream);
                    // The menu is replaced with a disabled "saved" item so the picture is saved
                    // only once per visit.
                    ApplicationBar.MenuItems.Clear();
                    var savedButton = new ApplicationBarMenuItem("saved");
                    savedButton.IsEnabled = false;
                    ApplicationBar.MenuItems.Add(savedButton);
                }
            }
            catch (Exception exception)
            {
                // Any failure, including from the media library, is shown to the user and logged
                // rather than thrown.
                ShowOkPopup("Error", "An error occurred while trying to save your picture, please try again.");
                Wp7Logger.Base.Exception("ApplicationBarMenuItem_Click", exception);
            }
        }

        private void PhoneApplicationPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            // A new orientation changes the screen size, so the image is refitted and the zoom
            // bounds recomputed.
            InitSize();
        }

        #endregion
    }
}
