/*
 * Presents one contact or group to the UI, reading most properties straight from the wrapped
 * Contact and re-raising its change notifications under view-model names. For a group it also
 * subscribes to each member's Contact, so a member's name or picture change updates the group's
 * composed name and asks the profile picture manager to rebuild the group picture. Thumb and tiny
 * pictures are loaded lazily into fields and dropped whenever a picture URI changes, so the next
 * read reloads them. Roster, block and delete actions pass through to the contact manager and
 * report through caller-supplied success and error callbacks. Cleanup must be called to detach
 * every handler this instance added.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Text;
using System.Windows;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Net;

namespace Fendelix.Phone.ViewModel {
    public class ContactViewModel : ViewModelExtensions, INotifyPropertyChanged {

        public string Username {
            get {
                // A null username stands for data not yet received, so the UI shows the
                // placeholder until a Username change arrives.
                return m_Contact.Username == null ? "Loading..." : m_Contact.Username;
            }
        }

        private Contact m_Contact;
        private IContactManager m_ContactManager;
        /// <summary>
        /// Member contacts of a group that this instance is subscribed to; empty for a person, and
        /// rebuilt whenever GroupMembers changes.
        /// </summary>
        private List<Contact> m_Dependents;

        public ContactViewModel(Contact contact, IContactManager contactManager) {
            m_Contact = contact;

            m_Dependents = new List<Contact>();
            // Only groups track members. Each identifier is resolved through the manager and the
            // result is used without a null check, so every member must resolve to a Contact.
            if(m_Contact.IsGroup == true) {
                foreach(string dependentIdentifier in m_Contact.GroupMembers) {
                    Contact dependent = contactManager.GetContact(dependentIdentifier);
                    dependent.PropertyChanged += DependentPropertyChanged;
                    m_Dependents.Add(dependent);
                }
            }

            m_ContactManager = contactManager;

            m_Contact.PropertyChanged += ContactPropertyChanged;
        }

        /// <summary>
        /// Detaches exactly the handlers added in the constructor and the GroupMembers rebuild; the
        /// contacts' events hold references to this instance until then.
        /// </summary>
        public override void Cleanup() {
            foreach(Contact dependent in m_Dependents) {
                dependent.PropertyChanged -= DependentPropertyChanged;
            }

            m_Contact.PropertyChanged -= ContactPropertyChanged;

            base.Cleanup();
        }

        private void ContactPropertyChanged(object sender, PropertyChangedEventArgs args) {
            switch(args.PropertyName) {
                case "DisplayName":
                    SafelyRaisePropertyChanged("DisplayName");
                    // FirstName and LastName are read from the same contact, so they are refreshed
                    // together with DisplayName.
                    SafelyRaisePropertyChanged("FirstName");
                    SafelyRaisePropertyChanged("LastName");
                    break;
                case "IsGroup":
                    SafelyRaisePropertyChanged("IsGroup");
                    break;
                case "Username":
                    SafelyRaisePropertyChanged("Username");
                    break;
                case "IsInRoster":
                    SafelyRaisePropertyChanged("IsInRoster");
                    // NotInRoster is derived from IsInRoster, so both are raised.
                    SafelyRaisePropertyChanged("NotInRoster");
                    break;
                case "DisplayPicUri":
                case "DisplayPicThumbUri":
                    // Clearing the cached pictures makes the next DisplayPicThumb or
                    // DisplayPicTiny read fetch the new image instead of returning the old one.
                    m_DisplayPicThumb = null;
                    m_DisplayPicTiny = null;
                    SafelyRaisePropertyChanged("DisplayPicThumb");
                    SafelyRaisePropertyChanged("DisplayPicTiny");
                    SafelyRaisePropertyChanged("DisplayPicOrig");
                    break;
                case "IsBlocked":
                    SafelyRaisePropertyChanged("IsBlocked");
                    break;
                case "GroupMembers":
                    // This has to be in a threaded call so the change in listening
                    // that the group contact makes is not a part of the same event
                    // as the GroupMemebers modification.
                    Action a = delegate() {
                        if(m_Contact.IsGroup == true) {
                            // Old subscriptions are removed before the list is cleared, so a
                            // member who stays in the group is subscribed once, not twice.
                            foreach(Contact contact in m_Dependents) {
                                contact.PropertyChanged -= DependentPropertyChanged;
                            }
                            m_Dependents.Clear();
                            foreach(string dependentIdentifier in m_Contact.GroupMembers) {
                                Contact dependent = m_ContactManager.GetContact(dependentIdentifier);
                                dependent.PropertyChanged += DependentPropertyChanged;
                                m_Dependents.Add(dependent);
                            }
                            // The group's DisplayName is composed from member first names, so it
                            // changes with membership.
                            RaisePropertyChanged("DisplayName");

                            RequestGroupProfilePicUpdate();
                        }
                    };
                    GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(a);
                    break;
            }
        }

        private void DependentPropertyChanged(object sender, PropertyChangedEventArgs args) {
            switch(args.PropertyName) {
                case "DisplayName":
                    // Member changes matter only while the wrapped contact is a group; a renamed
                    // member changes the composed group name.
                    if(m_Contact.IsGroup == true) {
                        SafelyRaisePropertyChanged("DisplayName");
                    }
                    break;
                case "DisplayPicUri":
                case "DisplayPicThumbUri":
                    if(m_Contact.IsGroup == true) {
                        RequestGroupProfilePicUpdate();
                    }
                    break;
            }
        }

        private const long GROUP_PROFILE_PIC_DELAY = 20000000;
        /// <summary>
        /// File time 0 marks that no group picture has been requested yet; DisplayPicThumb compares
        /// ToFileTime() with 0 to request generation once per instance.
        /// </summary>
        private DateTime m_LastGroupProfilePicUpdateTime = DateTime.FromFileTime(0);
        private void RequestGroupProfilePicUpdate() {
            // Generation is run through the dispatcher helper so it happens on the UI thread
            // whichever thread raised the triggering event.
            GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(delegate() {
                UpdateGroupProfilePic();
            });
        }

        private void ProfileUpdateTimer(object state) {
            m_LastGroupProfilePicUpdateTime = DateTime.Now;
            m_DisplayPicThumb = null;
            m_DisplayPicTiny = null;
            UpdateGroupProfilePic();
        }

        private void UpdateGroupProfilePic() {
            ViewModelLocator.MainStatic.ProfilePicManager.CheckGenerateGroupProfilePic(m_Contact);
        }

        public string Identifier {
            get {
                return m_Contact.Identifier;
            }
        }

        public string FirstInitial {
            get {
                if(m_Contact.IsGroup) {
                    return "";
                }
                else {
                    // Reads index 0 directly, so a person's DisplayName must be non-empty; groups
                    // always return an empty string.
                    return char.ToLower(m_Contact.DisplayName[0]).ToString();
                }
            }
        }

        public string DisplayName {
            get {
                if(m_Contact.IsGroup == true) {
                    // Example: members whose contacts have first names "Ann" and "Bo" give "Ann,
                    // Bo"; an empty member list gives "Just You". Member identifiers are copied
                    // into a local list first, then each is looked up through the contact manager
                    // for its FirstName.
                    if(m_Contact.GroupMembers.Count() == 0) {
                        return "Just You";
                    }
                    else {
                        StringBuilder builder = new StringBuilder();

                        List<string> groupMembers = new List<string>();
                        foreach(string member in m_Contact.GroupMembers) {
                            groupMembers.Add(member);
                        }

                        foreach(string identity in groupMembers) {
                            if(builder.Length > 0) {
                                builder.Append(", ");
                            }

                            builder.Append(m_ContactManager.GetContact(identity).FirstName);
                        }

                        return builder.ToString();
                    }
                }

                return m_Contact.DisplayName;
            }
        }

        public string FirstName {
            get {
                return m_Contact.FirstName;
            }
        }

        public string LastName {
            get {
                return m_Contact.LastName;
            }
        }

        public bool IsInRoster {
            get {
                return m_Contact.IsInRoster;
            }
        }

        public bool NotInRoster {
            get {
                return !m_Contact.IsInRoster;
            }
        }

        public bool IsGroup {
            get {
                return m_Contact.IsGroup;
            }
        }

        /// <summary>
        /// Shared by all instances and used when the profile picture manager has no image; the tiny
        /// default is used for groups as well as people.
        /// </summary>
        private static BitmapImage DefaultDisplayPic = new BitmapImage(new Uri("/ContactDefault/thumb.jpg", UriKind.Relative));
        private static BitmapImage DefaultDisplayPicTiny = new BitmapImage(new Uri("/ContactDefault/tiny.jpg", UriKind.Relative));
        /// <summary>
        /// Default group pictures are indexed by member count, from 0 to 9; larger groups use the
        /// last.
        /// </summary>
        private static BitmapImage[] DefaultGroupDisplayPic = new BitmapImage[] {
            new BitmapImage(new Uri("/ContactDefault/group_0.png", UriKind.Relative)),
            new BitmapImage(new Uri("/ContactDefault/group_1.png", UriKind.Relative)),
            new BitmapImage(new Uri("/ContactDefault/group_2.png", UriKind.Relative)),
            new BitmapImage(new Uri("/ContactDefault/group_3.png", UriKind.Relative)),
            new BitmapImage(new Uri("/ContactDefault/group_4.png", UriKind.Relative)),
            new BitmapImage(new Uri("/ContactDefault/group_5.png", UriKind.Relative)),
            new BitmapImage(new Uri("/ContactDefault/group_6.png", UriKind.Relative)),
            new BitmapImage(new Uri("/ContactDefault/group_7.png", UriKind.Relative)),
            new BitmapImage(new Uri("/ContactDefault/group_8.png", UriKind.Relative)),
            new BitmapImage(new Uri("/ContactDefault/group_9.png", UriKind.Relative))
        };

        /// <summary>
        /// Cached thumb; null means not loaded yet or cleared after a picture URI change.
        /// </summary>
        private BitmapImage m_DisplayPicThumb;
        public BitmapImage DisplayPicTiny {
            get {
                if(m_DisplayPicTiny != null) {
                    return m_DisplayPicTiny;
                }
                
                // The manager's result is cached; if it has none, the default tiny picture is
                // cached instead, so later reads skip the manager until the cache is cleared.
                m_DisplayPicTiny = ViewModelLocator.MainStatic.ProfilePicManager.GetProfilePicTiny(m_Contact.Identifier, false);
                
                if(m_DisplayPicTiny == null) {
                    m_DisplayPicTiny = DefaultDisplayPicTiny;
                }
                
                return m_DisplayPicTiny;
            }
        }
        private BitmapImage m_DisplayPicTiny;
        public BitmapImage DisplayPicThumb {
            get {
                if(m_DisplayPicThumb != null) {
                    return m_DisplayPicThumb;
                }
                
                m_DisplayPicThumb = ViewModelLocator.MainStatic.ProfilePicManager.GetProfilePicThumb(m_Contact.Identifier);
                
                if(m_DisplayPicThumb == null) {
                    // A group with no stored thumb asks for one to be generated only on the first
                    // miss, then records the time so later misses just return the default.
                    if(m_Contact.IsGroup && m_LastGroupProfilePicUpdateTime.ToFileTime() == 0) {
                        m_LastGroupProfilePicUpdateTime = DateTime.Now;
                        m_DisplayPicThumb = null;
                        m_DisplayPicTiny = null;
                        UpdateGroupProfilePic();
                    }
                    // The default is cached too, so the generated picture appears only after a
                    // picture URI change clears this field.
                    m_DisplayPicThumb = GetDefaultDisplayPic();
                }
                
                return m_DisplayPicThumb;
            }
        }

        private BitmapImage GetDefaultDisplayPic() {
            // A group gets the default picture for its member count; counts 0 to 9 have an entry
            // and larger groups get the last one. A person gets the single default picture.
            return m_Contact.IsGroup ? DefaultGroupDisplayPic[Math.Min(m_Contact.GroupMembers.Count(), DefaultGroupDisplayPic.Length - 1)] : DefaultDisplayPic;
        }

        public string DisplayPicOrigUrl {
            get {
                return m_Contact.DisplayPicOrigUri;
            }
        }
        
        public BitmapImage DisplayPicOrig {
            get {
                // Not cached: each read asks the profile picture manager again.
                return ViewModelLocator.MainStatic.ProfilePicManager.GetProfilePicOrig(m_Contact);
            }
        }

        public bool IsBlocked {
            get {
                return m_Contact.IsBlocked;
            }
        }

        public void BeFriend(Action successAction, Action<string> errorAction) {
            // A contact already in the roster fails at once through errorAction, without sending a
            // request.
            if(m_Contact.IsInRoster) {
                errorAction(m_Contact.DisplayName + " is already in your roster.");
            }
            else {
                m_ContactManager.AddFriend(Identifier, delegate(IAsyncResult result) {
                    RequestAsyncResult asyncResult = result as RequestAsyncResult;

                    // IsCompleted decides success. On failure the message is the header formatted
                    // with the contact's display name followed by the stanza error text, which
                    // relies on the result being a RequestAsyncResult.
                    if(result.IsCompleted) {
                        successAction();
                    }
                    else {
                        int error = asyncResult.ErrorCode;
                        string errorString = StaticResources.GetFormattedString("Friend_Error_AddContactFailedHeader", new object[] { m_Contact.DisplayName })
                                + StaticResources.GetDefaultStanzaErrorMessage(asyncResult.ErrorCode, asyncResult.ErrorText, asyncResult.AsyncState);
                        errorAction(errorString);
                    }
                });
            }
        }

        public void BlockContact(Action successAction, Action<string> errorAction) {
            // Same success and failure handling as BeFriend, with a block-failure header that does
            // not include the name.
            m_ContactManager.BlockContact(Identifier, delegate(IAsyncResult result) {
                RequestAsyncResult asyncResult = result as RequestAsyncResult;

                if(result.IsCompleted) {
                    successAction();
                }
                else {
                    int error = asyncResult.ErrorCode;
                    string errorString = StaticResources.GetString("Privacy_Error_BlockFailedHeader")
                            + StaticResources.GetDefaultStanzaErrorMessage(asyncResult.ErrorCode, asyncResult.ErrorText, asyncResult.AsyncState);
                    errorAction(errorString);
                }
            });
        }

        public void UnblockContact(Action successAction, Action<string> errorAction) {
            // Mirror of BlockContact, with the unblock-failure header.
            m_ContactManager.UnblockContact(Identifier, delegate(IAsyncResult result) {
                RequestAsyncResult asyncResult = result as RequestAsyncResult;

                if(result.IsCompleted) {
                    successAction();
                }
                else {
                    int error = asyncResult.ErrorCode;
                    string errorString = StaticResources.GetString("Privacy_Error_UnblockFailedHeader")
                            + StaticResources.GetDefaultStanzaErrorMessage(asyncResult.ErrorCode, asyncResult.ErrorText, asyncResult.AsyncState);
                    errorAction(errorString);
                }
            });
        }

        public void DeleteContact(Action successAction, Action<string> errorAction) {
            // Sends a friend removal; success and failure are reported as in BeFriend.
            m_ContactManager.RemoveFriend(Identifier, delegate(IAsyncResult result) {
                RequestAsyncResult asyncResult = result as RequestAsyncResult;
                
                if(result.IsCompleted) {
                    successAction();
                }
                else {
                    int error = asyncResult.ErrorCode;
                    string errorString = StaticResources.GetString("Failed to delete contact: ")
                            + StaticResources.GetDefaultStanzaErrorMessage(asyncResult.ErrorCode, asyncResult.ErrorText, asyncResult.AsyncState);
                    errorAction(errorString);
                }
            });
        }

        public bool IsDisplayPicSet {
            get {
                // Reflects the contact's own flag, not whether this instance has a non-default
                // picture cached.
                return m_Contact.HasProfilePic;
            }
        }
    }
}
