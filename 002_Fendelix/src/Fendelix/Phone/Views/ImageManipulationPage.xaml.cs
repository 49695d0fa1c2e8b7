/*
 * Lets the user take or pick a photo, rotate it, pan and pinch-zoom it behind a fixed 200-by-200
 * frame, and save the framed part as a JPEG in isolated storage under the name passed in the query
 * string. OnNavigatedTo starts the camera or photo chooser once, after a one-second delay that the
 * back key can cancel. The chosen stream goes through GotPicture, which shows it upright with
 * SetPicture and then applies the EXIF orientation. Rotated versions are rendered on demand by
 * CreateImage and cached in m_Pics by orientation index, and ResetPicture lays out whichever one
 * is shown. WriteBitmap renders an element to a JPEG file, and its output is read back to build
 * each new bitmap.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shapes;
using ExifLib;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework.Media;
namespace Fendelix.Phone.Views
{
	public partial class ImageManipulationPage : PopupPhoneApplicationPage
	{
		/// <summary>
		/// Orientation indexes into m_Pics in clockwise order; RotateRight adds one and RotateLeft
		/// subtracts one, wrapping between 0 and 3.
		/// </summary>
		private const int ORIENTATION_UPRIGHT = 0;
		private const int ORIENTATION_RIGHT = 1;
		private const int ORIENTATION_DOWN = 2;
		private const int ORIENTATION_LEFT = 3;
		/// <summary>
		/// Pinch zoom limits: the maximum is the bitmap's pixel size, so zooming stops at 1:1, and
		/// the minimum keeps the shorter side at 200 so the picture can still fill the crop frame.
		/// </summary>
		private int m_MaxCanvasWidth;
		private int m_MaxCanvasHeight;
		private int m_MinCanvasWidth;
		private int m_MinCanvasHeight;
		/// <summary>
		/// The crop frame and the four translucent overlays around it, created by SetPicture and
		/// added to LayoutRoot; a non-null m_CropArea means they exist.
		/// </summary>
		private Rectangle m_CropArea;
		private Rectangle greyzone1;
		private Rectangle greyzone2;
		private Rectangle greyzone3;
		private Rectangle greyzone4;
		/// <summary>
		/// Isolated storage file name that the accepted crop is written to, taken from the Imgname
		/// query parameter.
		/// </summary>
		private string m_Imgname;
		private int m_Orientation;
		/// <summary>
		/// Set by OnBackKeyPress so that a pending delayed launch of the camera or chooser is
		/// skipped.
		/// </summary>
		private bool m_Canceled;
		/// <summary>
		/// Pinch state captured in OnPinchStarted (finger spacing, canvas size, midpoint and its
		/// offset from the canvas's top-left), so each OnPinchDelta scales from the gesture's start
		/// rather than compounding.
		/// </summary>
		private double originalDistance;
		private double originalWidth;
		private double originalHeight;
		private double originalSx;
		private double originalSy;
		private Point center;
		/// <summary>
		/// Bitmaps by orientation index; slot 0 holds the upright source, the others are filled
		/// lazily by CreateImage and cleared by SetPicture.
		/// </summary>
		private BitmapImage[] m_Pics = new BitmapImage[4];
		/// <summary>
		/// Limits the launch in OnNavigatedTo to the first navigation, so returning from the camera
		/// or chooser does not start it again.
		/// </summary>
		private bool m_First = true;
		public ImageManipulationPage()
		{
			this.InitializeComponent();
		}
		protected override void OnNavigatedTo(NavigationEventArgs e)
		{
			base.OnNavigatedTo(e);
			// Both query parameters are read on every navigation; a Task value other than camera
			// or chooser launches nothing.
			this.m_Imgname = base.NavigationContext.QueryString["Imgname"];
			string task = base.NavigationContext.QueryString["Task"];
			if (this.m_First)
			{
				this.m_First = false;
				if ("camera".Equals(task))
				{
					CameraCaptureTask cap = new CameraCaptureTask();
					// The Completed handler is attached before Show, and all page work inside it
					// is queued to the UI thread with Dispatcher.BeginInvoke.
					cap.Completed += delegate(object source, PhotoResult result)
					{
						if (result.TaskResult == TaskResult.OK)
						{
							base.Dispatcher.BeginInvoke(delegate
							{
								// Copies the captured photo into memory in 1 KB chunks, stopping
								// after the first read that returns less than a full buffer.
								byte[] buffer = new byte[1024];
								Stream photoStream = new MemoryStream();
								Stream chosenPhoto = result.ChosenPhoto;
								int count;
								do
								{
									count = chosenPhoto.Read(buffer, 0, buffer.Length);
									photoStream.Write(buffer, 0, count);
								}
								while (count >= buffer.Length);
								// Rewound so GotPicture reads the copy from the start; the same
								// bytes are also saved to the media library under a name with a
								// random number.
								photoStream.Seek(0L, SeekOrigin.Begin);
								byte[] photoBytes = ((MemoryStream)photoStream).ToArray();
								new MediaLibrary().SavePicture(string.Format("Fendelix-{0}.jpg", Math.Abs(new Random().Next())), photoBytes);
								this.GotPicture(photoStream);
							});
							return;
						}
						// A cancel while the network type reports Ethernet shows the message about
						// a PC connection and then goes back; any other cancel or failure just
						// goes back.
						if (result.TaskResult == TaskResult.Cancel && NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
						{
							base.Dispatcher.BeginInvoke(delegate
							{
								this.ShowOkPopup("Error", "You can't access the camera while connected to your PC. Please disconnect your phone and try again.", delegate
								{
									base.Dispatcher.BeginInvoke(delegate
									{
										base.NavigationService.GoBack();
									});
								});
							});
							return;
						}
						// The back navigation is queued on the dispatcher twice, so it runs only
						// after UI work queued before it.
						base.Dispatcher.BeginInvoke(delegate
						{
							base.Dispatcher.BeginInvoke(delegate
							{
								base.NavigationService.GoBack();
							});
						});
					};
					// A background thread waits one second, then shows the task from the UI thread
					// unless the back key was pressed meanwhile.
					new Thread(delegate()
					{
						Thread.Sleep(1000);
						base.Dispatcher.BeginInvoke(delegate
						{
							// If the back key was pressed during the delay, the camera is not
							// shown.
							if (!this.m_Canceled)
							{
								cap.Show();
							}
						});
					}).Start();
					return;
				}
				if ("chooser".Equals(task))
				{
					// Same flow as the camera branch, but the chosen stream goes straight to
					// GotPicture without a media library copy.
					PhotoChooserTask choose = new PhotoChooserTask();
					choose.Completed += delegate(object source, PhotoResult result)
					{
						if (result.TaskResult == TaskResult.OK)
						{
							base.Dispatcher.BeginInvoke(delegate
							{
								this.GotPicture(result.ChosenPhoto);
							});
							return;
						}
						if (result.TaskResult == TaskResult.Cancel && NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
						{
							base.Dispatcher.BeginInvoke(delegate
							{
								this.ShowOkPopup("Error", "You can't access your photos while connected to your PC. Please disconnect your phone and try again.", delegate
								{
									base.Dispatcher.BeginInvoke(delegate
									{
										base.NavigationService.GoBack();
									});
								});
							});
							return;
						}
						base.Dispatcher.BeginInvoke(delegate
						{
							base.Dispatcher.BeginInvoke(delegate
							{
								base.NavigationService.GoBack();
							});
						});
					};
					new Thread(delegate()
					{
						Thread.Sleep(1000);
						base.Dispatcher.BeginInvoke(delegate
						{
							if (!this.m_Canceled)
							{
								choose.Show();
							}
						});
					}).Start();
				}
			}
		}
		/// <summary>
		/// Records the back key so the delayed task launch is skipped, then lets the base page
		/// handle navigation.
		/// </summary>
		protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
		{
			this.m_Canceled = true;
			base.OnBackKeyPress(e);
		}
		/// <summary>
		/// Takes a new photo with no delay, cancel check or dispatcher hop; the handler acts only
		/// on a successful result.
		/// </summary>
		private void btnGetImage_Click(object sender, RoutedEventArgs e)
		{
			CameraCaptureTask cameraCaptureTask = new CameraCaptureTask();
			cameraCaptureTask.Completed += delegate(object source, PhotoResult result)
			{
				if (result.TaskResult == TaskResult.OK)
				{
					this.GotPicture(result.ChosenPhoto);
				}
			};
			cameraCaptureTask.Show();
		}
		private void GotPicture(Stream stream)
		{
			// Buffers the stream in memory so it can be read twice: once for the bitmap and once,
			// after rewinding, for the EXIF data.
			Stream copy = new MemoryStream();
			byte[] buffer = new byte[1024];
			int count;
			do
			{
				count = stream.Read(buffer, 0, buffer.Length);
				copy.Write(buffer, 0, count);
			}
			while (count >= buffer.Length);
			BitmapImage bitmapImage = new BitmapImage();
			// CreateOptions None makes the bitmap decode at once, so PixelWidth and PixelHeight
			// are ready for SetPicture's layout.
			bitmapImage.CreateOptions = BitmapCreateOptions.None;
			bitmapImage.SetSource(copy);
			this.SetPicture(bitmapImage);
			copy.Seek(0L, SeekOrigin.Begin);
			JpegInfo jpegInfo = ExifReader.ReadJpeg(copy);
			// EXIF orientation picks the version to show: TopRight maps to index 1, BottomRight to
			// 2 and BottomLeft to 3, and any other value leaves the upright picture from
			// SetPicture. Since SetPicture has just cleared the rotated slots, the chosen version
			// is always rendered fresh.
			switch (jpegInfo.Orientation)
			{
			case ExifOrientation.TopRight:
				if (this.m_Pics[ORIENTATION_RIGHT] == null)
				{
					this.CreateImage(ORIENTATION_RIGHT);
				}
				this.ResetPicture(this.m_Pics[ORIENTATION_RIGHT]);
				this.m_Orientation = ORIENTATION_RIGHT;
				return;
			case ExifOrientation.BottomRight:
				if (this.m_Pics[ORIENTATION_DOWN] == null)
				{
					this.CreateImage(ORIENTATION_DOWN);
				}
				this.ResetPicture(this.m_Pics[ORIENTATION_DOWN]);
				this.m_Orientation = ORIENTATION_DOWN;
				return;
			case ExifOrientation.BottomLeft:
				if (this.m_Pics[ORIENTATION_LEFT] == null)
				{
					this.CreateImage(ORIENTATION_LEFT);
				}
				this.ResetPicture(this.m_Pics[ORIENTATION_LEFT]);
				this.m_Orientation = ORIENTATION_LEFT;
				return;
			default:
				return;
			}
		}
		/// <summary>
		/// Installs a new upright picture: fits the canvas into the 480-by-728 area, centres it and
		/// rebuilds the crop frame and overlays.
		/// </summary>
		private void SetPicture(BitmapImage image)
		{
			this.m_Pics[ORIENTATION_UPRIGHT] = image;
			// The rotated copies and the orientation of an earlier picture are dropped.
			Array.Clear(this.m_Pics, 1, 3);
			this.m_Orientation = ORIENTATION_UPRIGHT;
			// This is 728/480 in reduced form, about 1.517; a taller ratio makes height the
			// limiting side of the fit.
			double areaAspectRatio = 364.0 / 240.0;
			this.canvas.Source = image;
			this.m_MaxCanvasWidth = image.PixelWidth;
			this.m_MaxCanvasHeight = image.PixelHeight;
			if (image.PixelHeight >= image.PixelWidth)
			{
				this.m_MinCanvasWidth = 200;
				this.m_MinCanvasHeight = 200 * image.PixelHeight / image.PixelWidth;
			}
			else
			{
				this.m_MinCanvasHeight = 200;
				this.m_MinCanvasWidth = 200 * image.PixelWidth / image.PixelHeight;
			}
			// Example: a 1200-by-1600 photo has ratio 1.333, below 1.517, so width becomes 480 and
			// height (int)(1.333 * 480) = 640. A picture no larger than 480 by 728 keeps its pixel
			// size.
			if (image.PixelHeight <= 728 && image.PixelWidth <= 480)
			{
				this.canvas.Width = image.PixelWidth;
				this.canvas.Height = image.PixelHeight;
			}
			else if ((double)image.PixelHeight / (double)image.PixelWidth >= areaAspectRatio)
			{
				this.canvas.Height = 728.0;
				this.canvas.Width = (int)((double)image.PixelWidth / (double)image.PixelHeight * 728.0);
			}
			else
			{
				this.canvas.Width = 480.0;
				this.canvas.Height = (int)((double)image.PixelHeight / (double)image.PixelWidth * 480.0);
			}
			this.canvas.HorizontalAlignment = HorizontalAlignment.Left;
			this.canvas.VerticalAlignment = VerticalAlignment.Top;
			// Centres the canvas; for the 480-by-640 example the margin is (0, 44).
			this.canvas.Margin = new Thickness((480.0 - this.canvas.Width) / 2.0, (728.0 - this.canvas.Height) / 2.0, 0.0, 0.0);
			// The four overlays darken everything outside the crop frame. Top and bottom are 264
			// high (264+200+264 = 728), and left and right are 140 wide (140+200+140 = 480).
			// Those of an earlier picture are removed first.
			if (this.m_CropArea != null)
			{
				this.LayoutRoot.Children.Remove(this.greyzone1);
				this.LayoutRoot.Children.Remove(this.greyzone2);
				this.LayoutRoot.Children.Remove(this.greyzone3);
				this.LayoutRoot.Children.Remove(this.greyzone4);
				this.LayoutRoot.Children.Remove(this.m_CropArea);
			}
			this.greyzone1 = new Rectangle();
			this.greyzone1.Opacity = 0.5;
			this.greyzone1.Fill = new SolidColorBrush(Colors.Black);
			this.greyzone1.Height = 264.0;
			this.greyzone1.Width = 480.0;
			this.greyzone1.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
			this.greyzone1.HorizontalAlignment = HorizontalAlignment.Left;
			this.greyzone1.VerticalAlignment = VerticalAlignment.Top;
			this.LayoutRoot.Children.Add(this.greyzone1);
			this.greyzone2 = new Rectangle();
			this.greyzone2.Opacity = 0.5;
			this.greyzone2.Fill = new SolidColorBrush(Colors.Black);
			this.greyzone2.Height = 264.0;
			this.greyzone2.Width = 480.0;
			this.greyzone2.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
			this.greyzone2.HorizontalAlignment = HorizontalAlignment.Left;
			this.greyzone2.VerticalAlignment = VerticalAlignment.Bottom;
			this.LayoutRoot.Children.Add(this.greyzone2);
			this.greyzone3 = new Rectangle();
			this.greyzone3.Opacity = 0.5;
			this.greyzone3.Fill = new SolidColorBrush(Colors.Black);
			this.greyzone3.Height = 200.0;
			this.greyzone3.Width = 140.0;
			this.greyzone3.Margin = new Thickness(0.0, 264.0, 0.0, 0.0);
			this.greyzone3.HorizontalAlignment = HorizontalAlignment.Left;
			this.greyzone3.VerticalAlignment = VerticalAlignment.Top;
			this.LayoutRoot.Children.Add(this.greyzone3);
			this.greyzone4 = new Rectangle();
			this.greyzone4.Opacity = 0.5;
			this.greyzone4.Fill = new SolidColorBrush(Colors.Black);
			this.greyzone4.Height = 200.0;
			this.greyzone4.Width = 140.0;
			this.greyzone4.Margin = new Thickness(0.0, 264.0, 0.0, 0.0);
			this.greyzone4.HorizontalAlignment = HorizontalAlignment.Right;
			this.greyzone4.VerticalAlignment = VerticalAlignment.Top;
			this.LayoutRoot.Children.Add(this.greyzone4);
			// The frame is 200 by 200 at (140, 264), the centre of the 480-by-728 area, drawn as a
			// white outline with no fill.
			Rectangle cropArea = new Rectangle();
			cropArea.Height = 200.0;
			cropArea.MaxHeight = 200.0;
			cropArea.MaxWidth = 200.0;
			cropArea.Width = 200.0;
			cropArea.Stroke = new SolidColorBrush(Colors.White);
			cropArea.StrokeThickness = 2.0;
			cropArea.Margin = new Thickness(140.0, 264.0, 0.0, 0.0);
			cropArea.HorizontalAlignment = HorizontalAlignment.Left;
			cropArea.VerticalAlignment = VerticalAlignment.Top;
			this.LayoutRoot.Children.Add(cropArea);
			this.m_CropArea = cropArea;
		}
		/// <summary>
		/// Shows one cached bitmap: clears any render transform left by CreateImage or
		/// btnAccept_Click, refits the canvas as SetPicture does, and shows the frame and overlays
		/// again. It expects SetPicture to have created them already.
		/// </summary>
		private void ResetPicture(BitmapImage image)
		{
			this.canvas.RenderTransform = null;
			double areaAspectRatio = 364.0 / 240.0;
			this.canvas.Source = image;
			// Zoom limits are recomputed from this bitmap, so a quarter-turned version gets its
			// limits with width and height swapped.
			this.m_MaxCanvasWidth = image.PixelWidth;
			this.m_MaxCanvasHeight = image.PixelHeight;
			if (image.PixelHeight >= image.PixelWidth)
			{
				this.m_MinCanvasWidth = 200;
				this.m_MinCanvasHeight = 200 * image.PixelHeight / image.PixelWidth;
			}
			else
			{
				this.m_MinCanvasHeight = 200;
				this.m_MinCanvasWidth = 200 * image.PixelWidth / image.PixelHeight;
			}
			if (image.PixelHeight <= 728 && image.PixelWidth <= 480)
			{
				this.canvas.Width = image.PixelWidth;
				this.canvas.Height = image.PixelHeight;
			}
			else if ((double)image.PixelHeight / (double)image.PixelWidth >= areaAspectRatio)
			{
				this.canvas.Height = 728.0;
				this.canvas.Width = (int)((double)image.PixelWidth / (double)image.PixelHeight * 728.0);
			}
			else
			{
				this.canvas.Width = 480.0;
				this.canvas.Height = (int)((double)image.PixelHeight / (double)image.PixelWidth * 480.0);
			}
			this.canvas.HorizontalAlignment = HorizontalAlignment.Left;
			this.canvas.VerticalAlignment = VerticalAlignment.Top;
			this.canvas.Margin = new Thickness((480.0 - this.canvas.Width) / 2.0, (728.0 - this.canvas.Height) / 2.0, 0.0, 0.0);
			this.m_CropArea.Visibility = Visibility.Visible;
			this.greyzone1.Visibility = Visibility.Visible;
			this.greyzone2.Visibility = Visibility.Visible;
			this.greyzone3.Visibility = Visibility.Visible;
			this.greyzone4.Visibility = Visibility.Visible;
			this.m_CropArea.Margin = new Thickness(140.0, 264.0, 0.0, 0.0);
		}
		/// <summary>
		/// Panning is clamped to keep the frame covered: the canvas's left edge stays between 340
		/// minus its width and 140, and its top between 464 minus its height and 264. Example: a
		/// canvas 480 wide can move its left edge from 140 down to -140.
		/// </summary>
		private void OnDragDelta(object sender, DragDeltaGestureEventArgs e)
		{
			if (this.m_Pics[ORIENTATION_UPRIGHT] == null)
			{
				return;
			}
			// 340 is the frame's right edge (140 + 200) and 464 its bottom edge (264 + 200).
			double left = Math.Max(340.0 - this.canvas.Width, Math.Min(140.0, this.canvas.Margin.Left + e.HorizontalChange));
			double top = Math.Max(464.0 - this.canvas.Height, Math.Min(264.0, this.canvas.Margin.Top + e.VerticalChange));
			this.canvas.Margin = new Thickness(left, top, 0.0, 0.0);
		}
		/// <summary>
		/// Records the gesture's starting finger spacing, midpoint and canvas size; originalSx and
		/// originalSy are the midpoint's position within the canvas.
		/// </summary>
		private void OnPinchStarted(object sender, PinchStartedGestureEventArgs e)
		{
			if (this.m_Pics[ORIENTATION_UPRIGHT] == null)
			{
				return;
			}
			Point firstPosition = e.GetPosition(this.LayoutRoot, 0);
			Point secondPosition = e.GetPosition(this.LayoutRoot, 1);
			this.originalDistance = Math.Sqrt(Math.Pow(firstPosition.X - secondPosition.X, 2.0) + Math.Pow(firstPosition.Y - secondPosition.Y, 2.0));
			this.center = new Point((firstPosition.X + secondPosition.X) / 2.0, (firstPosition.Y + secondPosition.Y) / 2.0);
			this.originalSx = this.center.X - this.canvas.Margin.Left;
			this.originalSy = this.center.Y - this.canvas.Margin.Top;
			this.originalWidth = this.canvas.Width;
			this.originalHeight = this.canvas.Height;
		}
		private void OnPinchDelta(object sender, PinchGestureEventArgs e)
		{
			if (this.m_Pics[ORIENTATION_UPRIGHT] == null)
			{
				return;
			}
			Point firstPosition = e.GetPosition(this.LayoutRoot, 0);
			Point secondPosition = e.GetPosition(this.LayoutRoot, 1);
			double distance = Math.Sqrt(Math.Pow(firstPosition.X - secondPosition.X, 2.0) + Math.Pow(firstPosition.Y - secondPosition.Y, 2.0));
			if (distance == this.originalDistance)
			{
				return;
			}
			// Scale grows by one for every 200 units of change in finger spacing, and it divides
			// the size when the fingers close. Example: spacing from 100 to 150 gives 1.25, so a
			// 480-by-640 canvas becomes 600 by 800 if the maximum allows.
			double scale = 1.0 + Math.Abs((distance - this.originalDistance) / 200.0);
			if (distance < this.originalDistance)
			{
				// If either side would pass a limit, both sides take the limit pair, which shares
				// the picture's aspect ratio up to integer rounding.
				if (this.originalHeight / scale >= this.m_MinCanvasHeight && this.originalWidth / scale >= this.m_MinCanvasWidth)
				{
					this.canvas.Height = this.originalHeight / scale;
					this.canvas.Width = this.originalWidth / scale;
				}
				else
				{
					this.canvas.Height = this.m_MinCanvasHeight;
					this.canvas.Width = this.m_MinCanvasWidth;
				}
			}
			else if (distance > this.originalDistance)
			{
				if (this.originalHeight * scale <= this.m_MaxCanvasHeight && this.originalWidth * scale <= this.m_MaxCanvasWidth)
				{
					this.canvas.Height = this.originalHeight * scale;
					this.canvas.Width = this.originalWidth * scale;
				}
				else
				{
					this.canvas.Height = this.m_MaxCanvasHeight;
					this.canvas.Width = this.m_MaxCanvasWidth;
				}
			}
			// Keeps the picture point under the pinch midpoint in place by scaling its offset by
			// the height ratio, then applies the same clamps as OnDragDelta.
			this.canvas.Margin = new Thickness(Math.Max(340.0 - this.canvas.Width, Math.Min(140.0, this.center.X - this.originalSx * this.canvas.Height / this.originalHeight)), Math.Max(464.0 - this.canvas.Height, Math.Min(264.0, this.center.Y - this.originalSy * this.canvas.Height / this.originalHeight)), 0.0, 0.0);
		}
		/// <summary>
		/// Renders the upright picture turned to the given orientation into a new bitmap in m_Pics.
		/// It lays the canvas out at the rotated fit with rotate and translate transforms, renders
		/// LayoutRoot to a temporary file with the overlays hidden, then renders that file again
		/// clipped to the rotated size.
		/// </summary>
		private void CreateImage(int orientation)
		{
			if (this.m_Pics[ORIENTATION_UPRIGHT] == null)
			{
				return;
			}
			// Resetting first restores the upright source and drops old transforms, so every
			// rotation starts from the upright bitmap.
			this.ResetPicture(this.m_Pics[ORIENTATION_UPRIGHT]);
			double areaAspectRatio = 364.0 / 240.0;
			this.canvas.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
			RotateTransform rotateTransform = new RotateTransform();
			TranslateTransform translateTransform = new TranslateTransform();
			if (orientation == ORIENTATION_LEFT)
			{
				// For quarter turns the fit swaps axes: once rotated, the picture's width must fit
				// the 728 height and its height the 480 width.
				if (this.m_MaxCanvasWidth <= 728 && this.m_MaxCanvasHeight <= 480)
				{
					this.canvas.Width = this.m_MaxCanvasWidth;
					this.canvas.Height = this.m_MaxCanvasHeight;
				}
				else if ((double)this.m_MaxCanvasWidth / (double)this.m_MaxCanvasHeight >= areaAspectRatio)
				{
					this.canvas.Width = 728.0;
					this.canvas.Height = (double)this.m_MaxCanvasHeight / (double)this.m_MaxCanvasWidth * 728.0;
				}
				else
				{
					this.canvas.Height = 480.0;
					this.canvas.Width = (double)this.m_MaxCanvasWidth / (double)this.m_MaxCanvasHeight * 480.0;
				}
				// Turning by -90 degrees about the top-left moves the picture above the origin, so
				// it is shifted down by its unrotated width to bring it back into view.
				rotateTransform.Angle = -90.0;
				translateTransform.Y = this.canvas.Width;
			}
			else if (orientation == ORIENTATION_RIGHT)
			{
				if (this.m_MaxCanvasWidth <= 728 && this.m_MaxCanvasHeight <= 480)
				{
					this.canvas.Width = this.m_MaxCanvasWidth;
					this.canvas.Height = this.m_MaxCanvasHeight;
				}
				else if ((double)this.m_MaxCanvasWidth / (double)this.m_MaxCanvasHeight >= areaAspectRatio)
				{
					this.canvas.Width = 728.0;
					this.canvas.Height = (double)this.m_MaxCanvasHeight / (double)this.m_MaxCanvasWidth * 728.0;
				}
				else
				{
					this.canvas.Height = 480.0;
					this.canvas.Width = (double)this.m_MaxCanvasWidth / (double)this.m_MaxCanvasHeight * 480.0;
				}
				// Turning by 90 degrees about the top-left moves the picture left of the origin,
				// so it is shifted right by its unrotated height.
				rotateTransform.Angle = 90.0;
				translateTransform.X = this.canvas.Height;
			}
			else if (orientation == ORIENTATION_DOWN)
			{
				if (this.m_MaxCanvasHeight <= 728 && this.m_MaxCanvasWidth <= 480)
				{
					this.canvas.Width = this.m_MaxCanvasWidth;
					this.canvas.Height = this.m_MaxCanvasHeight;
				}
				else if ((double)this.m_MaxCanvasHeight / (double)this.m_MaxCanvasWidth >= areaAspectRatio)
				{
					this.canvas.Height = 728.0;
					this.canvas.Width = (int)((double)this.m_MaxCanvasWidth / (double)this.m_MaxCanvasHeight * 728.0);
				}
				else
				{
					this.canvas.Width = 480.0;
					this.canvas.Height = (int)((double)this.m_MaxCanvasHeight / (double)this.m_MaxCanvasWidth * 480.0);
				}
				// A half turn about the canvas centre stays in place, so no translation is needed.
				rotateTransform.Angle = 180.0;
				rotateTransform.CenterX = this.canvas.Width / 2.0;
				rotateTransform.CenterY = this.canvas.Height / 2.0;
			}
			TransformCollection transformCollection = new TransformCollection();
			transformCollection.Add(rotateTransform);
			transformCollection.Add(translateTransform);
			TransformGroup renderTransform = new TransformGroup
			{
				Children = transformCollection
			};
			this.canvas.RenderTransform = renderTransform;
			this.m_CropArea.Visibility = Visibility.Collapsed;
			this.greyzone1.Visibility = Visibility.Collapsed;
			this.greyzone2.Visibility = Visibility.Collapsed;
			this.greyzone3.Visibility = Visibility.Collapsed;
			this.greyzone4.Visibility = Visibility.Collapsed;
			// The first render captures all of LayoutRoot with the margin at zero, so the rotated
			// picture sits at its top-left corner.
			this.WriteBitmap(this.LayoutRoot, "ImageCropRotate.tmp");
			BitmapImage bitmapImage = new BitmapImage();
			bitmapImage.CreateOptions = BitmapCreateOptions.None;
			using (IsolatedStorageFileStream isolatedStorageFileStream = new IsolatedStorageFileStream("ImageCropRotate.tmp", FileMode.Open, FileAccess.Read, FileShare.ReadWrite, IsolatedStorageFile.GetUserStoreForApplication()))
			{
				bitmapImage.SetSource(isolatedStorageFileStream);
			}
			Image image = new Image();
			image.Stretch = Stretch.None;
			image.Source = bitmapImage;
			// The second render clips to the rotated picture's footprint, which for quarter turns
			// swaps the canvas's width and height.
			if (orientation == ORIENTATION_LEFT || orientation == ORIENTATION_RIGHT)
			{
				image.Width = this.canvas.Height;
				image.Height = this.canvas.Width;
			}
			else if (orientation == ORIENTATION_DOWN)
			{
				image.Width = this.canvas.Width;
				image.Height = this.canvas.Height;
			}
			this.WriteBitmap(image, "ImageCropRotate.tmp");
			bitmapImage = new BitmapImage();
			bitmapImage.CreateOptions = BitmapCreateOptions.None;
			using (IsolatedStorageFileStream isolatedStorageFileStream = new IsolatedStorageFileStream("ImageCropRotate.tmp", FileMode.Open, FileAccess.Read, FileShare.ReadWrite, IsolatedStorageFile.GetUserStoreForApplication()))
			{
				bitmapImage.SetSource(isolatedStorageFileStream);
			}
			// The cached bitmap is decoded from the file; callers then show it with ResetPicture.
			this.m_Pics[orientation] = bitmapImage;
		}
		private void RotateLeft(object sender, EventArgs e)
		{
			if (this.m_Pics[ORIENTATION_UPRIGHT] == null)
			{
				return;
			}
			// Counter-clockwise step: from upright (0) it wraps to left (3).
			int orientation = (this.m_Orientation - 1 < 0) ? ORIENTATION_LEFT : (this.m_Orientation - 1);
			if (this.m_Pics[orientation] == null)
			{
				this.CreateImage(orientation);
			}
			// Switches only when a bitmap exists for the target slot; otherwise the current
			// orientation stays as it is.
			if (this.m_Pics[orientation] != null)
			{
				this.ResetPicture(this.m_Pics[orientation]);
				this.m_Orientation = orientation;
			}
		}
		private void RotateRight(object sender, EventArgs e)
		{
			if (this.m_Pics[ORIENTATION_UPRIGHT] == null)
			{
				return;
			}
			// Clockwise step: from left (3) it wraps to upright (0).
			int orientation = (this.m_Orientation + 1 > 3) ? ORIENTATION_UPRIGHT : (this.m_Orientation + 1);
			if (this.m_Pics[orientation] == null)
			{
				this.CreateImage(orientation);
			}
			if (this.m_Pics[orientation] != null)
			{
				this.ResetPicture(this.m_Pics[orientation]);
				this.m_Orientation = orientation;
			}
		}
		private void btnCancel_Click(object sender, EventArgs e)
		{
			base.NavigationService.GoBack();
		}
		/// <summary>
		/// Saves the framed area: finds the frame's top-left in LayoutRoot, hides the frame and
		/// overlays, shifts the canvas so that point lands at the origin, renders LayoutRoot to the
		/// file, then renders that file again clipped to the 200-by-200 frame.
		/// </summary>
		private void btnAccept_Click(object sender, EventArgs e)
		{
			if (this.m_CropArea == null)
			{
				return;
			}
			GeneralTransform generalTransform = this.m_CropArea.TransformToVisual(this.LayoutRoot);
			Point cropOrigin = generalTransform.Transform(new Point(0.0, 0.0));
			this.m_CropArea.Visibility = Visibility.Collapsed;
			this.greyzone1.Visibility = Visibility.Collapsed;
			this.greyzone2.Visibility = Visibility.Collapsed;
			this.greyzone3.Visibility = Visibility.Collapsed;
			this.greyzone4.Visibility = Visibility.Collapsed;
			TranslateTransform renderTransform = new TranslateTransform
			{
				X = -cropOrigin.X,
				Y = -cropOrigin.Y
			};
			// This replaces any earlier render transform; rotated versions are separate bitmaps,
			// so no rotation is lost.
			this.canvas.RenderTransform = renderTransform;
			this.WriteBitmap(this.LayoutRoot, this.m_Imgname);
			BitmapImage bitmapImage = new BitmapImage();
			bitmapImage.CreateOptions = BitmapCreateOptions.None;
			using (IsolatedStorageFileStream isolatedStorageFileStream = new IsolatedStorageFileStream(this.m_Imgname, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, IsolatedStorageFile.GetUserStoreForApplication()))
			{
				bitmapImage.SetSource(isolatedStorageFileStream);
			}
			Image image = new Image();
			image.Stretch = Stretch.None;
			image.Source = bitmapImage;
			image.Height = this.m_CropArea.Height;
			image.Width = this.m_CropArea.Width;
			this.WriteBitmap(image, this.m_Imgname);
			base.NavigationService.GoBack();
		}
		/// <summary>
		/// Renders an element into a WriteableBitmap and saves it as a JPEG at quality 100, sized
		/// to the element's Width and Height, overwriting the named file in the application's
		/// isolated storage.
		/// </summary>
		private void WriteBitmap(FrameworkElement element, string filename)
		{
			// A null transform renders the element at its own origin, so the output starts at its
			// top-left corner.
			WriteableBitmap writeableBitmap = new WriteableBitmap(element, null);
			using (MemoryStream memoryStream = new MemoryStream())
			{
				writeableBitmap.SaveJpeg(memoryStream, (int)element.Width, (int)element.Height, 0, 100);
				using (IsolatedStorageFileStream isolatedStorageFileStream = new IsolatedStorageFileStream(filename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, IsolatedStorageFile.GetUserStoreForApplication()))
				{
					isolatedStorageFileStream.Write(memoryStream.GetBuffer(), 0, memoryStream.GetBuffer().Length);
				}
			}
		}
	}
}
