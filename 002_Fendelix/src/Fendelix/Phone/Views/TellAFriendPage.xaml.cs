/*
 * Share page whose tap handlers invite friends through the phone's email, SMS and web browser
 * tasks. Each handler fills in the username read from the main view model at the time of the tap.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Fendelix.Phone.ViewModel;
using Microsoft.Phone.Tasks;

namespace Fendelix.Phone.Views
{
    public partial class TellAFriendPage : PhoneApplicationPage
    {
        public TellAFriendPage()
        {
            this.InitializeComponent();
            
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

        }

        private void SmsClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void TwitterClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void EmailClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void EmailTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var emailComposeTask = new EmailComposeTask();

            // The verbatim string's doubled quotes give literal quotation marks, so a username
            // user1 ends the subject with "user1"; the body's \" escapes do the same.
            emailComposeTask.Subject = String.Format(@"Hey! I'm on Fendelix Messenger - my username is ""{0}""", ViewModelLocator.MainStatic.Username);
            emailComposeTask.Body = String.Format("Hey! Download Fendelix Messenger by going to m.chatapp.example on your phone (it's free and crazy fast). My Fendelix username is \"{0}\" - add me!\n\n--\nFendelix Messenger is a cross-platform messenger app that connects you to your friends in real-time. It's 100% free, crazy fast, and features photos, groups, and instant notifications that show you when a message is Sent, Delivered, or Read. Give it a try! :)", 
ViewModelLocator.MainStatic.Username);

            // Show hands off to the system compose screen; the page gets no word on whether the
            // message was sent.
            emailComposeTask.Show();
        }

        private void SmsTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var smsComposeTask = new SmsComposeTask();
            smsComposeTask.Body = String.Format(@"Hey! Download Fendelix Messenger by going to m.chatapp.example on your phone (it's free and crazy fast). My Fendelix username is ""{0}"" - add me!", 
ViewModelLocator.MainStatic.Username);
           
            smsComposeTask.Show();
        }

        private void TwitterTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var webBrowserTask = new WebBrowserTask();

            // In this query text plus signs stand for spaces, and the username is appended as it
            // stands after the invitation.
            webBrowserTask.Uri = new Uri(String.Format("http://twitter.com/share?url=http://www.chatapp.example&text=Add+me+on+@Fendelix:+{0}", ViewModelLocator.MainStatic.Username));
            webBrowserTask.Show();
        }

        private void SocialNetworkTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var webBrowserTask = new WebBrowserTask();

            // The username forms one path segment of the share address.
            webBrowserTask.Uri = new Uri(String.Format("http://chatapp.example/u/{0}/share", ViewModelLocator.MainStatic.Username));
            webBrowserTask.Show();
        }

        private void ListBoxItem_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {

        }       
    }
}
