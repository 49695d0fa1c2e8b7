/*
 * Lets the user pick a contact to talk with, and optionally forward a message to them. The
 * constructor builds a ContactListPopup over the roster contacts and wires its two callbacks.
 * OnNavigatedTo stores MessageId and BinId from the query string. The selection callback then
 * reads both values to choose between the forwarding route and the plain conversation route.
 * Pressing back clears HomePage2.PictureId.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Fendelix.Phone.ViewModel;
using Fendelix.Phone.Views;


namespace Fendelix.Phone.Pages
{
    public partial class ComposePage : PopupPhoneApplicationPage
    {
        private string m_BinId;
        private string m_MessageId;

        public ComposePage()
            : base()
        {
            InitializeComponent();

            var cList = new ContactListPopup("TALK", "with", "Name", "Tap to find a new contact.",true, ViewModelLocator.MainStatic.ContactsManagerVM.RosterContacts);
            cList.OnContactSelected += new Action<ContactViewModel>(
                (cvm) =>
                    {
                        // Set before each navigation away from this page, both here and in the
                        // empty-list handler.
                        BacktrackOnNavigate = 1;
                        ViewModelLocator.MainStatic.ClearCVVM();
                        // The conversation view model is cleared before the chosen contact's
                        // conversation is preloaded, and both happen before the navigation below.
                        ViewModelLocator.MainStatic.PreloadConvo(cvm.Identifier);

                        // Forwarding needs both ids. If only one was passed, the plain route is
                        // used, for example "/Conversation/{Identifier}".
                        if (m_MessageId != null && m_BinId != null)
                            NavigationService.Navigate(new Uri(String.Format("/ConversationWithForward/{0}/{1}/{2}", cvm.Identifier, m_BinId, m_MessageId), UriKind.RelativeOrAbsolute));
                        else
                            NavigationService.Navigate(new Uri(String.Format("/Conversation/{0}", cvm.Identifier), UriKind.RelativeOrAbsolute));
                    }
                    );
            cList.OnEmptyListTextTap += new Action(
                () =>
                {
                    BacktrackOnNavigate = 1;
                    NavigationService.Navigate(new Uri("/Search", UriKind.RelativeOrAbsolute));
                });

            this.LayoutRoot.Children.Add(cList);
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // A missing key leaves the field unchanged. It is null on the first visit, or holds
            // whatever an earlier visit to this instance stored.
            if (NavigationContext.QueryString.ContainsKey("MessageId"))
            {
                m_MessageId = NavigationContext.QueryString["MessageId"];
            }
            if(NavigationContext.QueryString.ContainsKey("BinId"))
            {
                m_BinId = NavigationContext.QueryString["BinId"];
            }
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            base.OnBackKeyPress(e);
            // The base handler runs first; PictureId is cleared whether or not it cancels the back
            // press.
            HomePage2.PictureId = null;
        }

        
    }
}
