/*
 * Puts a searchable contact-list popup over the roster contacts into the page's layout root.
 * Picking a contact opens that contact's profile, and tapping the empty-list text opens the search
 * page.
 */
using System;
using System.Windows;
using Microsoft.Phone.Controls;

namespace Fendelix.Phone.Pages
{
	public partial class SearchContacts : Fendelix.Phone.Views.PopupPhoneApplicationPage
	{
        
        public SearchContacts()
		{
			InitializeComponent();
            var listPopup = new Fendelix.Phone.Views.ContactListPopup("CONTACTS", "search", "Name", "Tap to find a new contact.", true, ViewModel.ViewModelLocator.MainStatic.ContactsManagerVM.RosterContacts);
            listPopup.OnContactSelected += cvm =>
                {
                    // Both handlers set BacktrackOnNavigate to 1 before calling Navigate, so the
                    // value is already set when navigation starts.
                    BacktrackOnNavigate = 1;
                    NavigationService.Navigate(new Uri(String.Format("/Profile/{0}", cvm.Identifier), UriKind.Relative));
                };

            listPopup.OnEmptyListTextTap += () =>
                {
                    BacktrackOnNavigate = 1;
                    NavigationService.Navigate(new Uri("/Search", UriKind.Relative));
                };

            LayoutRoot.Children.Add(listPopup);
		}
	}
}
