/*
 * Debug page, built on the popup-aware base page, that lets the user pick a server, open the
 * logging page and reset the app. Choosing a server saves its title as the network server setting
 * and then calls ViewModelLocator.Reset. The reset entry asks for confirmation first. On yes, it
 * resets and navigates back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.ViewModel;

namespace Fendelix.Phone.Views
{
	public partial class DebugView : PopupPhoneApplicationPage
	{
		public DebugView()
		{
			InitializeComponent();
		}

		protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
		{
			base.OnNavigatedTo(e);
		}


		private void SendLogger_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			NavigationService.Navigate(new Uri("/Logging", UriKind.Relative));
		}

		private void SendMetrics_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
		}


		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// Nothing is saved when no server is selected or when the selection is not a
			// ServerConfig.
			ServerConfig cfg = ServerList.SelectedItem as ServerConfig;
			if (cfg == null)
			{
				return;
			}
			// The setting is written before the reset, so the reset runs after the new title is
			// stored.
			FileSystemStorage.SaveSetting( FileSystemStorage.Setting.Network_ServerTitle, cfg.Title ); 

			ViewModelLocator.Reset();
		}

		private void LowCoverage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
		}

		private void StackPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// The no action is empty, so declining leaves everything as it was.
			ShowYesNoPopup( "Debug", "Are you sure you want to reset Fendelix Messenger?", "yes", "no", () =>
			   	{
					                             		ViewModelLocator.Reset();
					                             		NavigationService.GoBack();
			                                       }, () =>
			                                       	{
			                                       	});
		}
	}


}
