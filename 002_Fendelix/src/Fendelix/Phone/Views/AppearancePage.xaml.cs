/*
 * Settings page for the chat bubble color and for whether Enter sends a message on the chat
 * screen. The constructor fills the color picker and selects the current color before subscribing
 * to SelectionChanged. Both choices are stored through FileSystemStorage: the color by its Title,
 * and the Enter-key option as the strings "true" or "false".
 */
using System;
using Microsoft.Phone.Controls;
using System.Windows;
using System.Windows.Controls;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.ViewModel;



namespace Fendelix.Phone.Views
{
    public partial class AppearancePage : PhoneApplicationPage
    {
        public AppearancePage() 
        {
            InitializeComponent();

            this.ColorPicker.ItemsSource = BubbleColor.AvailableColors;
            // Subscribing only after this assignment keeps the initial selection from being saved
            // back again.
            this.ColorPicker.SelectedItem = BubbleColor.CurrentColor;
            this.ColorPicker.SelectionChanged += ColorSelected;

            var setting = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.ChatScreen_EnterKeySend) as string;
            // A missing setting, or any value other than "true", leaves the box unchecked.
            this.EnableEnterKey.IsChecked = "true".Equals(setting);
        }

        void ColorSelected(object sender, SelectionChangedEventArgs e)
        {
            // Changes that only remove a selection have no added items and are ignored.
            if (e.AddedItems.Count > 0)
            {
                BubbleColor.CurrentColor = e.AddedItems[0] as BubbleColor;
                // The title is stored rather than the object, and CurrentColor later matches it
                // case-insensitively against AvailableColors.
                FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Application_BubbleColor, BubbleColor.CurrentColor.Title);
            }
        }

        private void EnableEnterKey_Unchecked(object sender, RoutedEventArgs e)
        {
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.ChatScreen_EnterKeySend, "false");
        }

        private void EnableEnterKey_Checked(object sender, RoutedEventArgs e)
        {
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.ChatScreen_EnterKeySend, "true");
        }

        private void StackPanel_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Lets a tap anywhere on the row flip the check box.
            EnableEnterKey.IsChecked = !EnableEnterKey.IsChecked;
        }
    }
}
