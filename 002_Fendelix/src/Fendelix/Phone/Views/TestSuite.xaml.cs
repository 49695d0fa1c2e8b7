/*
 * Log page that lists the logger's files in the reverse of the order AllLogFiles returns. One
 * button sends the selected file through Wp7Logger.Base and another prints it.
 */
using System.Windows;
using Microsoft.Phone.Controls;
using Fendelix.Phone.Platform;
using Microsoft.Xna.Framework.Media;
using Microsoft.Phone.Shell;
using System;
using System.Linq;

namespace Fendelix.Phone.Views
{
    public partial class LoggingView : PhoneApplicationPage
    {
        public LoggingView()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            LogList.ItemsSource = Wp7Logger.AllLogFiles().Reverse();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // SelectedItem is null when nothing is selected, and that null is passed on to the
            // logger.
            var logFileName = LogList.SelectedItem as string;

            Wp7Logger.Base.SendLog(logFileName);
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            var logFileName = LogList.SelectedItem as string;

            Wp7Logger.Base.PrintLog(logFileName);
        }
    }
}
