/*
 * Backs the about page, whose tap handlers open the store listing, a pre-filled bug-report email,
 * the privacy and help web pages, or the licenses page. The bug report collects the app version
 * from the assembly name and the device model and firmware from device properties. It also takes
 * the user name from the main view model and the text saved in a last-exception file, then passes
 * them all to the email composer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System.Text;
using System.IO;
using Fendelix.Phone.Platform;
using System.Reflection;

namespace Fendelix.Phone.Views
{
	public partial class AboutUsPage : PhoneApplicationPage
	{
		public AboutUsPage()
		{
			InitializeComponent();
		}
		
		protected override void OnNavigatedTo(NavigationEventArgs e)
		{
			base.OnNavigatedTo(e);
		}

		private void UpdateCheckTap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			var detailTask = new MarketplaceDetailTask
			{
				ContentIdentifier = "YOUR_MARKETPLACE_APP_ID",
				ContentType = MarketplaceContentType.Applications
			};

			detailTask.Show();
		}
		
		private void ReportIssueTap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			var mail = new EmailComposeTask();
			var assemblyname = Assembly.GetExecutingAssembly().FullName;
			string[] parts = assemblyname.Split(',');
			string appversion = parts[1].Split('=')[1];

			// Stays empty when the property is missing, and becomes null if the stored value is
			// not a string.
			string devicemodel = "";
			object value;
			if (Microsoft.Phone.Info.DeviceExtendedProperties.TryGetValue("DeviceName", out value))
			{
				devicemodel = value as string;
			}
			// Stays empty when the property is missing, and becomes null if the stored value is
			// not a string.
			string devicefirmware = "";
			if (Microsoft.Phone.Info.DeviceExtendedProperties.TryGetValue("DeviceFirmwareVersion", out value))
			{
				devicefirmware = value as string;
			}
			var fsh = new Wp7FileSystem();
			StringBuilder lastException = new StringBuilder();
			// When no saved file exists, the Last Error section of the email is left blank.
			if (fsh.FileExists("lastException.txt"))
			{
				fsh.ReadFromFile("lastException.txt", stream =>
					{
						StreamReader reader = new StreamReader(stream);
						string line = null;
						// Appends lines until the first empty line or the end of the stream. That
						// ending line is appended too, so the text ends with an extra blank line.
						do
						{
							line = reader.ReadLine();
							lastException.AppendLine(line);
						} while (!String.IsNullOrEmpty(line));
					});
			}

			mail.To = "bugreports@app.example";
			// Positions {0} to {4} take the version, model, firmware, user name and saved error
			// text, in that order.
			mail.Body = string.Format(
@"Tell us about the problem

-------
Build Version: {0}
Device Model: {1}
Platform Version: {2}
Username: {3} 

---- Last Error ---- 
{4}", appversion, devicemodel, devicefirmware, ViewModel.ViewModelLocator.MainStatic.Username, lastException.ToString());

			mail.Subject = string.Format("Windows Phone Bug Report - {0}", DateTime.Now);
			mail.Show();
		}

		private void PrivacyPolicyTap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			var task = new WebBrowserTask();
			task.Uri = new System.Uri("http://app.example/privacy.php");
			
			task.Show();
		}

		private void HelpTap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			var helpTask = new WebBrowserTask();
			helpTask.Uri = new System.Uri("http://www.app.example/support.php");
			
			helpTask.Show();
		}

		private void LicensesTap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			NavigationService.Navigate(new Uri("/License", UriKind.Relative));
		}
	}
}
