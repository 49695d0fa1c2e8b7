/*
 * Privacy settings page with two tap handlers. One navigates to the /Block route; the other runs
 * an address-book matching dialog.
 */
using System;
using System.Windows.Controls;
using Fendelix.Phone.Pages;
using Fendelix.Phone.ViewModel;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.Core.Helpers;

namespace Fendelix.Phone.Views
{
    public partial class PrivacyPage : PopupPhoneApplicationPage
    {
        public PrivacyPage()
        {
            InitializeComponent();
        }

        private void BlockTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Block", UriKind.Relative));
        }

        private void AddressBookTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            this.ShowAddressBookPopup();
        }

        private void ShowAddressBookPopup()
        {
            // Asks whether to use the address book for friend matching. The first callback, paired
            // with the "Yes" label, asks for a phone number prefilled from the saved setting, then
            // uploads the full address book and confirms. The second, paired with "No Thanks",
            // uploads an empty address book and confirms.
            ShowYesNoPopup("Find friends on Fendelix", "Use your Address Book to tell you which of your friends already have Fendelix?", "Yes", "No Thanks", () =>
                                                                                                                                          {
                                                                                                                                              // The "as string" cast yields null for a missing or
                                                                                                                                              // non-string setting, and that null becomes an empty
                                                                                                                                              // prefill in the next call.
                                                                                                                                              var phone = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.AddressBook_UserPhoneNumber) as string;
                                                                                                                                              ShowInputPopup("Please enter your phone number", "Your phone number helps us match you with friends. It will not be shared.", phone == null ? "" : phone, p =>
                                                                                                                                                                                                                                                                                                               {
                                                                                                                                                                                                                                                                                                                   // A null entry skips saving the number, but the full
                                                                                                                                                                                                                                                                                                                   // upload and the success message still happen.
                                                                                                                                                                                                                                                                                                                   if (p != null)
                                                                                                                                                                                                                                                                                                                   {
                                                                                                                                                                                                                                                                                                                       var formatedPhone = FormatHelper.FormatPhoneNumber(p);
                                                                                                                                                                                                                                                                                                                       // When formatting returns null, the previously saved
                                                                                                                                                                                                                                                                                                                       // number is left unchanged.
                                                                                                                                                                                                                                                                                                                       if (formatedPhone != null)
                                                                                                                                                                                                                                                                                                                           FileSystemStorage.SaveSetting(FileSystemStorage.Setting.AddressBook_UserPhoneNumber, formatedPhone);
                                                                                                                                                                                                                                                                                                                   }

                                                                                                                                                                                                                                                                                                                   // The hits callback is empty, so any match results
                                                                                                                                                                                                                                                                                                                   // are ignored on this page.
                                                                                                                                                                                                                                                                                                                   ViewModelLocator.AccountStatic.UploadFullAddressBook((hits) => { });
                                                                                                                                                                                                                                                                                                                   ShowOkPopup("Success", "Address Book matching settings were updated.");
                                                                                                                                                                                                                                                                                                               });
                                                                                                                                          }, () =>
                                                                                                                                             {
                                                                                                                                                 ViewModelLocator.AccountStatic.UploadEmptyAddressBook();
                                                                                                                                                 ShowOkPopup("Success", "Address Book matching settings were updated.");
                                                                                                                                             });
        }
    }
}
