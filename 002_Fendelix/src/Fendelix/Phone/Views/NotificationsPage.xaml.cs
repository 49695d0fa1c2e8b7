/*
 * Settings page for vibration, alert sound and the PushPreview option. Vibration and sound are
 * stored locally as the strings "true" or "false" under settings that mean disabled, so a checked
 * box saves "false" and an unchecked one saves "true". The preview option goes through the account
 * view model instead, with all three toggles locked and a progress bar shown until its success or
 * error callback runs. Tapping the row around a checkbox flips that checkbox, which raises its
 * Checked or Unchecked handler and so saves the change too.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Fendelix.Phone.ViewModel;
using Fendelix.Phone.Core.Storage;

namespace Fendelix.Phone.Views
{
    public partial class NotificationsPage : PopupPhoneApplicationPage
    {
        AccountViewModel m_Vm;

        public NotificationsPage()
        {
            InitializeComponent();

            m_Vm = DataContext as AccountViewModel;

            String setting = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Application_VibrateDisabled) as String;
            // Any value other than the exact string "true", null included, starts the box checked,
            // so vibration counts as on unless it was explicitly disabled.
            EnableVibrate.IsChecked = !("true".Equals(setting));

            setting = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Application_SoundDisabled) as String;
            EnableAlert.IsChecked = !("true".Equals(setting));
            
            EnablePreview.IsChecked = m_Vm.PushPreview;
        }

        private void EnableVibrate_Checked(object sender, RoutedEventArgs e)
        {
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Application_VibrateDisabled, "false");
        }

        private void EnableVibrate_Unchecked(object sender, RoutedEventArgs e)
        {
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Application_VibrateDisabled, "true");
        }

        private void EnableAlert_Checked(object sender, RoutedEventArgs e)
        {
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Application_SoundDisabled, "false");
        }

        private void EnableAlert_Unchecked(object sender, RoutedEventArgs e)
        {
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Application_SoundDisabled, "true");
        }

        private void EnablePreview_Unchecked(object sender, RoutedEventArgs e)
        {
            DisableUi();
            ShowProgress();
            // Both callbacks go through the dispatcher before touching controls. On success the
            // toggles are unlocked at once; on error the progress bar is hidden and EnableUi is
            // handed to the popup as its callback rather than called here.
            m_Vm.ChangePreview(false, () => Dispatcher.BeginInvoke(() => 
                                                        {
                                                            EnableUi();
                                                            HideProgress();
                                                        }), 
                                      (s) => Dispatcher.BeginInvoke(() =>
                                                                        {
                                                                            HideProgress();
                                                                            ShowOkPopup("Error", s, EnableUi);
                                                                        }));
        }

        private void EnablePreview_Checked(object sender, RoutedEventArgs e)
        {
            DisableUi();
            ShowProgress();
            // Same flow as EnablePreview_Unchecked, asking the view model to turn the preview on.
            m_Vm.ChangePreview(true, () => Dispatcher.BeginInvoke(() => 
                                                        {
                                                            EnableUi();
                                                            HideProgress();
                                                        }), 
                                     (s) => Dispatcher.BeginInvoke(() =>
                                                                       {
                                                                           HideProgress();
                                                                           ShowOkPopup("Error", s, EnableUi);
                                                                       }));
        }

        /// <summary>
        /// Locks all three toggles, not only the preview one, while a preview change is pending.
        /// </summary>
        private void DisableUi()
        {
            EnableAlert.IsEnabled = false;
            EnablePreview.IsEnabled = false;
            EnableVibrate.IsEnabled = false;
        }
        private void EnableUi()
        {
            EnableAlert.IsEnabled = true;
            EnablePreview.IsEnabled = true;
            EnableVibrate.IsEnabled = true;
        }

        private void ShowProgress()
        {
            progressBar.Visibility = Visibility.Visible;
            progressBar.IsIndeterminate = true;
        }

        private void HideProgress()
        {
            progressBar.Visibility = Visibility.Collapsed;
            progressBar.IsIndeterminate = false;
        }

        private void StackPanel_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            EnableVibrate.IsChecked = !EnableVibrate.IsChecked;
        }

        private void StackPanel_Tap_1(object sender, System.Windows.Input.GestureEventArgs e)
        {
            EnableAlert.IsChecked = !EnableAlert.IsChecked;
        }

        private void StackPanel_Tap_2(object sender, System.Windows.Input.GestureEventArgs e)
        {
            EnablePreview.IsChecked = !EnablePreview.IsChecked;
        }
    }
}
