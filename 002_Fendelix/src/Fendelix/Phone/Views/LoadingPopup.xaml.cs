/*
 * Loading indicator whose Start and Stop turn the spinner's indeterminate animation on or off and
 * play the FlipIn or FlipOut storyboard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Fendelix.Phone.Views
{
	public partial class LoadingPopup : UserControl
	{
		public LoadingPopup()
		{
			InitializeComponent();
		}


		public void Start()
		{
			this.Spinner.IsIndeterminate = true;
			FlipIn.Begin();
		}

		public void Stop()
		{
			this.Spinner.IsIndeterminate = false; 
			FlipOut.Begin();
		}
	}
}
