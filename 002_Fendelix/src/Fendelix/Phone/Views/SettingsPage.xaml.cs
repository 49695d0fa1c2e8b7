/*
 * Settings menu page where most taps navigate to a sub-page by relative URI. The profile-picture
 * tap and the photo menu item both start the picture helper with this page's navigation service.
 * Each arrival on the page refreshes the account and retries the profile-picture upload.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Fendelix.Phone.ViewComponents;
using Microsoft.Phone.Tasks;

namespace Fendelix.Phone.Views
{
	public partial class SettingsPage : PhoneApplicationPage
	{
		public SettingsPage()
		{
			InitializeComponent();
		}
		
		/// <summary>
		/// Runs on every arrival, including a return from a sub-page, so account data is refreshed
		/// and the upload retried each time the page is shown.
		/// </summary>
		protected override void OnNavigatedTo(NavigationEventArgs e)
		{
			base.OnNavigatedTo(e);
			ViewModel.ViewModelLocator.AccountStatic.UpdateAccount();
			ProfilePictureHelper.RetryUpload();
		}
		
		private delegate void NavigatedFrom();
		/// <summary>
		/// Starts with an empty handler, so raising it in OnNavigatedFrom needs no null check even
		/// when nothing has subscribed.
		/// </summary>
		private event NavigatedFrom NavigatedFromEvent = delegate{};
		protected override void OnNavigatedFrom(NavigationEventArgs e)
		{
			base.OnNavigatedFrom(e);
			NavigatedFromEvent();
		}

		private void ChatSettingsTap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			NavigationService.Navigate(new Uri("/Appearance", UriKind.Relative));
		}

		private void AccountInfoTap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			NavigationService.Navigate(new Uri("/Account", UriKind.Relative));
		}

		private void TellFriendTap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			NavigationService.Navigate(new Uri("/TellAFriend", UriKind.Relative));
		}

		private void HelpTap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			NavigationService.Navigate(new Uri("/AboutUs", UriKind.Relative));
		}

		private void DebugTap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			NavigationService.Navigate(new Uri("/Debug", UriKind.Relative));
		}

		private void NotificationsTap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			NavigationService.Navigate(new Uri("/Notifications", UriKind.Relative));
		}

		private void PrivacyTap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			NavigationService.Navigate(new Uri("/Privacy", UriKind.Relative));
		}

		private void ProfilePicTap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			// Takes the same path as PhotoMenuItem_Click and hands over this page's navigation
			// service for the helper's use.
			ProfilePictureHelper.TakePicture(NavigationService);
		}
		
		private void PhotoMenuItem_Click(object sender, EventArgs e)
		{
			ProfilePictureHelper.TakePicture(NavigationService);
		}
	}
}
