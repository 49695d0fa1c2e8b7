/*
 * Landing page with two buttons that navigate forward to the "/Register" and "/Login" routes.
 * Leaving the page by back navigation throws an exception instead of finishing quietly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Fendelix.Phone.ViewModel;
using Fendelix.Phone.Views;

namespace Fendelix.Phone.Pages
{
    public partial class IntroPage : PopupPhoneApplicationPage
    {
        public IntroPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            // Only Back mode throws. Forward navigation from either button passes through with no
            // error.
            if (e.NavigationMode == NavigationMode.Back)
            {
                throw new Exception("Exit");
            }
        }

        private void BtnCreateAccount_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons use forward navigation, so OnNavigatedFrom sees a non-Back mode and
            // does not throw.
            NavigationService.Navigate(new Uri("/Register", UriKind.RelativeOrAbsolute));
        }
        private void BtnLogIn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Login", UriKind.RelativeOrAbsolute));
        }
    }
}
