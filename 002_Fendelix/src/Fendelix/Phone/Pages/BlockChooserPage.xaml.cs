/*
 * Lets the user pick a contact to block from a list popup filled with the contacts view model's
 * blockable contacts. Choosing one opens a yes/no confirmation. On yes, the page shows an
 * indeterminate progress bar and asks the contact view model to block the contact. When that call
 * reports back, the page hides the bar and then either navigates back on success or shows the
 * error text in an OK popup.
 */
using System;
using Fendelix.Phone.Views;

namespace Fendelix.Phone.Pages
{
	public partial class BlockChooserPage : PopupPhoneApplicationPage
	{
	    public BlockChooserPage()
	    {
	        InitializeComponent();
	        var listPopup = new ContactListPopup("BLOCK LIST", "block a contact", "Name",
	                                             "No contacts.", false,
	                                             ViewModel.ViewModelLocator.MainStatic.ContactsManagerVM.BlockableContacts);
	        // Every selection goes through the confirmation dialog in UnblockedContactClicked, so
	        // nothing is blocked directly from the list.
	        listPopup.OnContactSelected += (cvm => UnblockedContactClicked(cvm));
	        // Progress is removed and added again after the popup so that it is the last child of
	        // LayoutRoot and is drawn above the list.
	        LayoutRoot.Children.Remove(Progress);
	        LayoutRoot.Children.Add(listPopup);
            LayoutRoot.Children.Add(Progress);
	    }

        private void UnblockedContactClicked(ViewModel.ContactViewModel cvm)
        {
            // The title and the first clause use DisplayName, while FirstName fills both {1} slots
            // in the later clauses. Choosing cancel runs the empty callback and leaves the page as
            // it is.
            ShowYesNoPopup(string.Format("Are you sure you want to block {0}?", cvm.DisplayName),
                           string.Format(
                               "Messages from {0} will be refused, all conversations with {1} will be deleted, and {1} will be removed from your contacts.",
                               cvm.DisplayName, cvm.FirstName), "block", "cancel",
                           () =>
                           {
                               ShowProgress();
                               cvm.BlockContact(() =>
                                                    {
                                                        // Both the success and failure callbacks are posted
                                                        // through Dispatcher.BeginInvoke, so the progress
                                                        // bar, navigation and popup are handled on the UI
                                                        // thread. On failure the page stays open, and
                                                        // dismissing the error does nothing more.
                                                        Dispatcher.BeginInvoke(() =>
                                                                                   {
                                                                                       HideProgress();
                                                                                       NavigationService.GoBack();
                                                                                   });
                                                    }, (s) =>
                                                           {
                                                               Dispatcher.BeginInvoke(() =>
                                                                                          {
                                                                                              HideProgress();
                                                                                              ShowOkPopup("Error", s,
                                                                                                          () =>
                                                                                                              {
                                                                                                              });
                                                                                          });
                                                           });
                           },
                           () =>
                               {
                               });
        }

        private void ShowProgress()
        {
            Progress.Visibility = System.Windows.Visibility.Visible;
            Progress.IsIndeterminate = true;
        }

        private void HideProgress()
        {
            Progress.Visibility = System.Windows.Visibility.Collapsed;
            Progress.IsIndeterminate = false;
        }
    }
}
