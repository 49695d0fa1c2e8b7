/*
 * A small overlay that offers the camera or the gallery as an attachment source. Each tap raises
 * the matching event for whoever subscribed, and a mouse-up handled by the popup collapses the
 * control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Fendelix.Phone.Views
{
	public partial class AttachmentOptionsPopup : UserControl
	{
		public delegate void CameraClicked();
		public event CameraClicked OnCameraClicked;
		
		public delegate void GalleryClicked();
		public event GalleryClicked OnGalleryClicked;

		public AttachmentOptionsPopup()
		{
			InitializeComponent();
		}
		
		private void CameraClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Raised only when a handler is attached, so with no subscriber the tap does nothing.
			if (OnCameraClicked != null)
			{
				OnCameraClicked();
			}
		}

		private void GalleryClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Raised only when a handler is attached, so with no subscriber the tap does nothing.
			if (OnGalleryClicked != null)
			{
				OnGalleryClicked();
			}
		}

		private void Popup_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			this.Visibility = System.Windows.Visibility.Collapsed;
		}
	}
}
