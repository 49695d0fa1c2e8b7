/*
 * Shows who takes part in a chat as up to nine profile slots, for either a group or a one-to-one
 * conversation, and lets the user add a contact, open a member's profile or leave. OnNavigatedTo
 * reads the Jid and IsGroup query values, picks a GroupViewModel, subscribes UpdateGroup to its
 * contact changes and fills the slots, and OnNavigatedFrom drops that subscription. Tapping the
 * slot held in m_AddContactButtonIndex opens a contact picker. Confirming a pick either turns a
 * one-to-one chat into a group through CreateGroup or extends an existing group through
 * AddContactToGroup. m_IsGroup decides which path each method takes and becomes true once creation
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using GalaSoft.MvvmLight.Threading;
using Fendelix.Phone.ViewModel;
using Fendelix.Phone.Views;

namespace Fendelix.Phone.Pages
{
    public partial class GroupPage : PopupPhoneApplicationPage
    {
        #region Member Variables

        /// <summary>
        /// The three lists are index-aligned: slot i is the panel m_ProfileRoots[i], the picture
        /// m_ProfilePics[i] and the name m_DisplayNames[i], nine slots in all as built by the
        /// constructor.
        /// </summary>
        private readonly List<Image> m_ProfilePics;
        private readonly List<StackPanel> m_ProfileRoots;
        private readonly List<TextBlock> m_DisplayNames;
        /// <summary>
        /// Shared picture for the slot that acts as the add-contact button; assigning it as a local
        /// Source replaces whatever image or binding that slot had.
        /// </summary>
        private readonly BitmapImage m_AddContactImage = new BitmapImage(new Uri("/images/GroupProfileScreen/AddToGroupButton.png", UriKind.Relative));
        /// <summary>
        /// True when the page shows a group; false for a one-to-one chat with m_ConvoPartner until
        /// CreateGroup succeeds.
        /// </summary>
        private bool m_IsGroup;
        private string m_ConvoPartner;
        /// <summary>
        /// Slot whose tap means "add contact". When no such slot exists it is -1000, a value
        /// IndexOf never returns, since IndexOf gives -1 or 0 to 8.
        /// </summary>
        private int m_AddContactButtonIndex;
        /// <summary>
        /// Set when the user picks a contact in the picker. Cleared when the confirmation is
        /// cancelled, when the add or create call finishes, or when its error popup is dismissed,
        /// so further picks are ignored while one is pending.
        /// </summary>
        private bool m_BlockUi;
        /// <summary>
        /// Last picker shown; kept so InviteContact won't open a second one and so CreateGroup and
        /// AddContactToGroup can close it.
        /// </summary>
        private Popup m_ContactListPopup;

        #endregion
        
        #region CheckGroup
        /// <summary>
        /// Only relabels the leave control for groups; for a one-to-one chat the label is left
        /// unchanged.
        /// </summary>
        public void CheckGroup()
        {
            if (m_IsGroup)
            {
                LeaveConvoText.Text = "Leave Conversation";
            }
        }
        #endregion

        #region Navigation Methods

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // QueryString indexing throws if Jid or IsGroup is absent, and bool.Parse throws
            // unless IsGroup reads True or False in any letter case.
            var identifier = NavigationContext.QueryString["Jid"];
            m_IsGroup = bool.Parse(NavigationContext.QueryString["IsGroup"]);

            // For a group, Jid identifies the group passed to GetGroupVM. For a one-to-one chat,
            // Jid is kept as the partner and GetGroupVM gets null.
            if (m_IsGroup)
            {
                var mainVM = ViewModelLocator.MainStatic;
                var vm = mainVM.GetGroupVM(identifier);
                // The handler is added on every navigation to this page and removed in
                // OnNavigatedFrom.
                vm.OnContactsChanged += UpdateGroup;

                DataContext = vm;
                // Slots are filled right away rather than waiting for the first OnContactsChanged.
                UpdateGroup();
            }
            else
            {
                m_ConvoPartner = identifier;

                var mainVM = ViewModelLocator.MainStatic;
                var vm = mainVM.GetGroupVM(null);
                vm.OnContactsChanged += UpdateGroup;

                DataContext = vm;
                UpdateGroup();
            }

            CheckGroup();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            // The cast yields null if DataContext is not a GroupViewModel, in which case there is
            // nothing to unsubscribe.
            var vm = DataContext as GroupViewModel;
            if (vm != null)
            {
                vm.OnContactsChanged -= UpdateGroup;
            }
        }

        #endregion

        #region Constructor

        public GroupPage()
        {
            // The named slot controls exist only after InitializeComponent, so the lists must be
            // built after it.
            InitializeComponent();

            m_ProfilePics = new List<Image>
                                {
                                    Img0,
                                    Img1,
                                    Img2,
                                    Img3,
                                    Img4,
                                    Img5,
                                    Img6,
                                    Img7,
                                    Img8
                                };

            m_ProfileRoots = new List<StackPanel>
                                 {
                                     Panel0,
                                     Panel1,
                                     Panel2,
                                     Panel3,
                                     Panel4,
                                     Panel5,
                                     Panel6,
                                     Panel7,
                                     Panel8
                                 };

            m_DisplayNames = new List<TextBlock>
                                 {
                                     DisplayName0,
                                     DisplayName1,
                                     DisplayName2,
                                     DisplayName3,
                                     DisplayName4,
                                     DisplayName5,
                                     DisplayName6,
                                     DisplayName7,
                                     DisplayName8
                                 };
        }

        #endregion

        #region Update Methods

        private void UpdateGroup()
        {
            // UpdateGroup touches controls and also serves as the OnContactsChanged handler, so
            // the work is marshalled to the UI thread; CheckBeginInvokeOnUI runs it inline when
            // already there.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                                                      {
                                                          var vm = DataContext as GroupViewModel;
                                                          var contact = vm.Group;

                                                          if (m_IsGroup)
                                                          {
                                                              var members = contact.GroupMembers;

                                                              // Members take slots in order. Each picture is bound
                                                              // to its contact view model's DisplayPicThumb so it
                                                              // can follow later changes, while the name text is
                                                              // set once.
                                                              for (int i = 0; i < members.Count(); i++)
                                                              {
                                                                  var cvm = ViewModelLocator.MainStatic.ContactsManagerVM.GetContactViewModel(members.ElementAt(i));
                                                                  m_ProfileRoots[i].Visibility = Visibility.Visible;
                                                                  m_ProfilePics[i].DataContext = cvm;
                                                                  m_ProfilePics[i].SetBinding(Image.SourceProperty, new System.Windows.Data.Binding("DisplayPicThumb"));
                                                                  m_DisplayNames[i].Text = vm.GetDisplayName(members.ElementAt(i));
                                                              }

                                                              // Slots past the last member are hidden and their
                                                              // picture context and source are cleared, so a
                                                              // member who has left since the previous update
                                                              // disappears.
                                                              for (int i = members.Count(); i < m_ProfilePics.Count; i++)
                                                              {
                                                                  m_ProfileRoots[i].Visibility = Visibility.Collapsed;
                                                                  m_ProfilePics[i].DataContext = null;
                                                                  m_ProfilePics[i].Source = null;
                                                                  m_DisplayNames[i].Text = "";
                                                              }

                                                              // Example: with 3 members, slots 0 to 2 show members
                                                              // and slots 3 to 8 were just collapsed. Slot 3 is
                                                              // then shown again with the add image and becomes
                                                              // the add button. With 9 members every slot is taken
                                                              // and no add button appears.
                                                              if (members.Count() < 9)
                                                              {
                                                                  m_ProfileRoots[members.Count()].Visibility = Visibility.Visible;
                                                                  m_ProfilePics[members.Count()].Source = m_AddContactImage;
                                                                  m_AddContactButtonIndex = members.Count();
                                                              }
                                                              else
                                                              {
                                                                  m_AddContactButtonIndex = -1000;
                                                              }
                                                          }
                                                          else
                                                          {
                                                              // One-to-one: every slot is reset, then slot 0 shows
                                                              // the partner and slot 1 becomes the add button.
                                                              for (int i = 0; i < m_ProfileRoots.Count; i++)
                                                              {
                                                                  m_ProfileRoots[i].Visibility = Visibility.Collapsed;
                                                                  m_ProfilePics[i].Source = null;
                                                                  m_DisplayNames[i].Text = "";
                                                              }

                                                              m_ProfileRoots[0].Visibility = Visibility.Visible;
                                                              var partnerViewModel = ViewModelLocator.MainStatic.ContactsManagerVM.GetContactViewModel(m_ConvoPartner);
                                                              // The partner's picture is copied once rather than
                                                              // bound, so it stays as it was at this update.
                                                              m_ProfilePics[0].Source = partnerViewModel.DisplayPicThumb;
                                                              m_DisplayNames[0].Text = vm.GetDisplayName(m_ConvoPartner);

                                                              m_ProfileRoots[1].Visibility = Visibility.Visible;
                                                              m_ProfilePics[1].Source = m_AddContactImage;
                                                              m_AddContactButtonIndex = 1;
                                                          }
                                                      });
        }

        #endregion

        #region Click Events

        public void ProfilePicClick(object sender, MouseButtonEventArgs e)
        {
            // Gives the slot number 0 to 8, or -1 when the sender is not one of the slot images.
            int index = m_ProfilePics.IndexOf(sender as Image);
            var vm = (DataContext as GroupViewModel);

            // Checked first because in a one-to-one chat every other index falls through to the
            // partner's profile, so slot 1 would otherwise open it.
            if (index == m_AddContactButtonIndex)
            {
                InviteContact();
            }
            else if (m_IsGroup)
            {
                // Ignores taps beyond the current members; the member's identifier is placed in
                // the profile URI.
                if (index >= 0 && index < vm.Group.GroupMembers.Count())
                {
                    NavigationService.Navigate(new Uri("/ProfileBacktrack/" + vm.Group.GroupMembers.ElementAt(index) + "/2", UriKind.Relative));
                }
            }
            else
            {
                // Any other slot in a one-to-one chat opens the partner's profile.
                NavigationService.Navigate(new Uri("/ProfileBacktrack/" + m_ConvoPartner + "/2", UriKind.Relative));
            }
        }

        #endregion

        #region Create/Add group

        /// <summary>
        /// Turns the one-to-one chat into a group with the partner and the chosen contact; does
        /// nothing if the page already shows a group or no partner is known.
        /// </summary>
        private void CreateGroup(string identifier)
        {
            if (m_IsGroup || m_ConvoPartner == null)
            {
                return;
            }

            var vm = DataContext as GroupViewModel;
            ShowProgress();

            if (m_ContactListPopup != null)
            {
                m_ContactListPopup.IsOpen = false;
            }

            // Both callbacks switch to the UI thread before touching controls. Both end by
            // clearing m_BlockUi, the failure path only once its error popup is dismissed.
            vm.CreateGroup(() =>
                                {
                                    // Set before UpdateGroup runs, so the update takes the group
                                    // path and CheckGroup relabels the leave control.
                                    m_IsGroup = true;

                                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                                                                              {
                                                                                  HideProgress();
                                                                                  UpdateGroup();
                                                                                  CheckGroup();
                                                                                  m_BlockUi = false;
                                                                              });
                                },
                                s =>
                                    {
                                        DispatcherHelper.CheckBeginInvokeOnUI (() =>
                                            {
                                                HideProgress();
                                                ShowOkPopup("Error", s, () =>
                                                {
                                                    m_BlockUi = false;
                                                });
                                            });
                                    }, m_ConvoPartner, identifier);
        }

        /// <summary>
        /// Adds the chosen contact to the existing group with the same progress, close and callback
        /// flow as CreateGroup; does nothing for a one-to-one chat.
        /// </summary>
        private void AddContactToGroup(string identifier)
        {
            if (!m_IsGroup)
            {
                return;
            }

            var vm = DataContext as GroupViewModel;
            ShowProgress();

            if (m_ContactListPopup != null)
            {
                m_ContactListPopup.IsOpen = false;
            }

            vm.AddUserToGroup(() =>
                                {
                                    m_IsGroup = true;

                                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                                        {
                                            HideProgress();
                                            UpdateGroup();
                                            CheckGroup();
                                            m_BlockUi = false;
                                        });
                                },
                                s =>
                                    {
                                        DispatcherHelper.CheckBeginInvokeOnUI (() =>
                                            {
                                                HideProgress();
                                                ShowOkPopup("Error", s, () =>
                                                {
                                                    m_BlockUi = false;
                                                });
                                            });
                                    }, identifier);
        }

        #endregion

        #region Leave Conversation

        /// <summary>
        /// Tap and click entry points share one body, and each gives up while the inherited
        /// IsTapAllowed is false.
        /// </summary>
        private void LeaveConversation_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (!IsTapAllowed)
            {
                return;
            }
            LeaveConversation();
        }

        private void LeaveConversation_Click(object sender, EventArgs e)
        {
            if (!IsTapAllowed)
            {
                return;
            }
            LeaveConversation();
        }

        /// <summary>
        /// The confirmation title, text and button label depend on m_IsGroup: a group is left, a
        /// one-to-one chat is deleted.
        /// </summary>
        private void LeaveConversation()
        {
            var title = "Delete Conversation";
            var text = StaticResources.GetString("Convo_Leave_Confirmation");

            if (m_IsGroup)
            {
                title = "Leave Conversation";
                text = StaticResources.GetString("Group_Leave_Confirmation");
            }

            ShowYesNoPopup(title, text, m_IsGroup ? "leave" : "delete", "cancel",
                           () =>
                               {
                                   var vm = DataContext as GroupViewModel;
                                   ShowProgress();

                                   if (m_IsGroup)
                                   {
                                       // Leaving a group is asynchronous. The page keeps its
                                       // progress bar and goes back only on success; on failure it
                                       // shows an error popup and stays.
                                       vm.LeaveGroup(() =>
                                                         {
                                                             m_IsGroup = true;

                                                             Dispatcher.BeginInvoke(() =>
                                                                                        {
                                                                                            HideProgress();
                                                                                            NavigationService.GoBack();
                                                                                        });
                                                         },
                                                     s =>
                                                         {
                                                             Dispatcher.BeginInvoke(() =>
                                                                                        {
                                                                                            HideProgress();
                                                                                            ShowOkPopup("Error", s);
                                                                                        });
                                                         });
                                   }
                                   else
                                   {
                                       // Deleting a one-to-one chat takes no callback, and the
                                       // page goes back straight after the call.
                                       vm.LeaveConversation(m_ConvoPartner);
                                       NavigationService.GoBack();
                                   }
                               }, () => { });
        }

        #endregion

        #region Invite group

        private void InviteContact_Click(object sender, EventArgs e)
        {
            if (!IsTapAllowed)
            {
                return;
            }
            InviteContact();
        }

        private void InviteContact()
        {
            // While a picker is open, further taps on the add slot are ignored.
            if (m_ContactListPopup != null && m_ContactListPopup.IsOpen)
            {
                return;
            }

            // A one-to-one chat whose partner is the signed-in account's own Jid cannot become a
            // group.
            if (!m_IsGroup && m_ConvoPartner.Equals(ViewModelLocator.AccountStatic.Jid))
            {
                ShowOkPopup("ERROR", "You cannot create a group with yourself!");
                return;
            }

            var vm = DataContext as GroupViewModel;
            var contacts = ViewModelLocator.MainStatic.ContactsManagerVM.GroupableContacts;

            // Contacts already in the group are collected first and removed afterwards, so the
            // list is not changed while it is being enumerated.
            if (m_IsGroup)
            {
                var badContacts = new List<ContactViewModel>();
                var members = vm.Group.GroupMembers;

                foreach (var c in contacts)
                {
                    if (members.Contains(c.Identifier))
                    {
                        badContacts.Add(c);
                    }
                }

                foreach (var c in badContacts)
                {
                    contacts.Remove(c);
                }
            }
            else if(m_ConvoPartner != null)
            {
                // Only the partner is removed, and break ends the loop right after the removal, so
                // enumeration does not continue over the changed list.
                foreach (var c in contacts)
                {
                    if (c.Identifier.Equals(m_ConvoPartner))
                    {
                        contacts.Remove(c);
                        break;
                    }
                }
            }
            var contactList =  new ContactListPopup("ADD TO CONVERSATION", "add a contact", "Name", "No one to invite.", false, contacts);
            m_ContactListPopup = ShowPopup(contactList);
            // A new popup is created on each call, and the handler is attached to that instance.
            contactList.OnContactSelected += (cvm) =>
                {
                    if (m_BlockUi) return;

                    m_BlockUi = true;

                        // On "add", the pick goes to AddContactToGroup or CreateGroup, which clear
                        // m_BlockUi when done. On "cancel", the flag is cleared here.
                        ShowYesNoPopup("Add to Conversation",
                                       StaticResources.GetFormattedString("Group_AddUser_Confirmation", cvm.DisplayName),
                                       "add", "cancel",
                                       () =>
                                           {
                                               if (m_IsGroup)
                                               {
                                                   AddContactToGroup(cvm.Identifier);
                                               }
                                               else
                                               {
                                                   CreateGroup(cvm.Identifier);
                                               }
                                           },
                                       () =>
                                       {
                                           m_BlockUi = false;
                                       });
                };
        }

        #endregion

        #region Progress
        /// <summary>
        /// Shown while a create, add or leave call runs; IsIndeterminate is switched together with
        /// visibility so the bar animates only while visible.
        /// </summary>
        private void ShowProgress()
        {
            groupProgress.Visibility = Visibility.Visible;
            groupProgress.IsIndeterminate = true;
        }

        private void HideProgress()
        {
            groupProgress.Visibility = Visibility.Collapsed;
            groupProgress.IsIndeterminate = false;
        }
        #endregion
    }
}
