/*
 * Keeps one ContactViewModel per contact identifier and sorts each into a roster list or a blocked
 * list, based on the contact's flags. Contact manager events call GetUpdateContactViewModel, which
 * creates or reuses the view model and fixes its list membership. Until FlushDelayedUpdates is
 * called, friend adds and removes are only queued. That first flush re-syncs every friend, queued
 * removal and blocked contact on the UI dispatcher. The list properties build fresh lists from the
 * contact manager on each read, and Cleanup detaches every handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.ViewComponents;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Threading;

namespace Fendelix.Phone.ViewModel
{
    public class ContactsManagerViewModel : ViewModelExtensions
    {
        /// <summary>
        /// Cache of view models. It is also the outer lock for each create-and-sort step, taken
        /// before the blocked-list and roster locks.
        /// </summary>
        private Dictionary<string, ContactViewModel> m_CVMTable;

        /// <summary>
        /// Both views sort their collection by DisplayName in ascending order.
        /// </summary>
        private CollectionViewSource m_RosterView;
        private ObservableCollection<ContactViewModel> m_Roster;

        private CollectionViewSource m_BlockedContactsView;
        private ObservableCollection<ContactViewModel> m_BlockedContacts;

        /// <summary>
        /// True from construction until the first FlushDelayedUpdates. While true, friend changes
        /// are queued and RosterGroupsEmptyText shows the loading text.
        /// </summary>
        private bool m_DelayUpdates;

        private IContactManager m_ContactManager;

        /// <summary>
        /// Cleared on every flush call, including calls made after delayed mode has ended.
        /// </summary>
        public bool FirstContacts = true;

        /// <summary>
        /// PendingAdds is also the lock that guards m_DelayUpdates and the queueing of both lists.
        /// </summary>
        private List<Contact> PendingAdds = new List<Contact>();
        private List<Contact> PendingRemoves = new List<Contact>();

        public ContactsManagerViewModel(IContactManager cm)
        {
            m_DelayUpdates = true;

            m_ContactManager = cm;

            m_CVMTable = new Dictionary<string, ContactViewModel>();

            m_Roster = new ObservableCollection<ContactViewModel>();
            m_RosterView = new CollectionViewSource();
            m_RosterView.SortDescriptions.Add(new System.ComponentModel.SortDescription("DisplayName", System.ComponentModel.ListSortDirection.Ascending));
            m_RosterView.Source = m_Roster;

            m_BlockedContacts = new ObservableCollection<ContactViewModel>();
            m_BlockedContactsView = new CollectionViewSource();
            m_BlockedContactsView.SortDescriptions.Add(new System.ComponentModel.SortDescription("DisplayName", System.ComponentModel.ListSortDirection.Ascending));
            m_BlockedContactsView.Source = m_BlockedContacts;

            // These three subscriptions are removed again in Cleanup.
            m_ContactManager.OnContactsUpdated += OnRosterUpdated;
            m_ContactManager.OnFriendStatusChanged += OnFriendStatusChanged;
            m_ContactManager.OnBlockStatusChanged += OnContactBlockStatusChanged;
        }

        public override void Cleanup()
        {
            lock (m_CVMTable)
            {
                foreach (ContactViewModel cvm in m_CVMTable.Values)
                {
                    // Detached before cleanup so a discarded view model no longer calls
                    // OnContactChanged.
                    cvm.PropertyChanged -= OnContactChanged;
                    cvm.Cleanup();
                }
                m_CVMTable.Clear();
            }

            m_ContactManager.OnContactsUpdated -= OnRosterUpdated;
            m_ContactManager.OnFriendStatusChanged -= OnFriendStatusChanged;
            m_ContactManager.OnBlockStatusChanged -= OnContactBlockStatusChanged;

            base.Cleanup();
        }

        private void OnRosterUpdated() 
        {
        }

        /// <summary>
        /// Ends delayed mode once. Later calls find m_DelayUpdates false and do nothing. The queued
        /// adds are not replayed one by one. Instead every current friend is re-synced from the
        /// contact manager, and that covers them; the queued removes are re-synced as well, as a
        /// removed contact is no longer among the friends.
        /// </summary>
        public void FlushDelayedUpdates()
        {
            FirstContacts = false;
            lock (PendingAdds)
            {
                if (m_DelayUpdates)
                {
                    m_DelayUpdates = false;

                    // The re-sync runs later on the UI thread, outside the PendingAdds lock.
                    DispatcherHelper.UIDispatcher.BeginInvoke(() =>
                    {
                        foreach (Contact c in m_ContactManager.Friends)
                        {
                            GetUpdateContactViewModel(c.Identifier);
                        }
                        // Nothing is queued once m_DelayUpdates is false, so the list is read
                        // here without the lock.
                        foreach (Contact c in PendingRemoves)
                        {
                            GetUpdateContactViewModel(c.Identifier);
                        }
                        // Blocked contacts outside the roster fill the blocked list.
                        foreach (Contact c in m_ContactManager.Blocked)
                        {
                            GetUpdateContactViewModel(c.Identifier);
                        }
                        SafelyRaisePropertyChanged("RosterGroups");
                        SafelyRaisePropertyChanged("RosterIsShort");
                        SafelyRaisePropertyChanged("RosterGroupsEmpty");
                        SafelyRaisePropertyChanged("RosterGroupsEmptyText");
                    });
               }
            }
        }

        private void OnFriendStatusChanged(FriendStatusEventArgs args)
        {
            // FriendAdded true takes the add path; false takes the remove path.
            if (args.FriendAdded)
            {
                OnContactAdded(args.ContactChanged);
            }
            else
            {
                OnContactRemoved(args.ContactChanged);
            }
        }

        private void OnContactAdded(Contact c)
        {
            OnContactAdded(c, true);
        }

        /// <summary>
        /// notify controls the roster property notifications. The one-argument overload passes
        /// true.
        /// </summary>
        private void OnContactAdded(Contact c, bool notify) 
        {
            lock (PendingAdds)
            {
                // While delayed, the contact is queued and the method returns before raising any
                // notifications.
                if (m_DelayUpdates)
                {
                    PendingAdds.Add(c);
                    return;
                }

                // CheckBeginInvokeOnUI runs the action at once on the UI thread and queues it from
                // any other thread. GetContactViewModel creates the view model if needed and sorts
                // it into its lists.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    ContactViewModel cvm = GetContactViewModel(c.Identifier);
                });
            }

            if (notify)
            {
                SafelyRaisePropertyChanged("RosterGroups");
                SafelyRaisePropertyChanged("RosterIsShort");
                SafelyRaisePropertyChanged("RosterGroupsEmpty");
            }
        }

        /// <summary>
        /// A removal keeps the view model cached and only re-syncs it. It leaves the roster once
        /// the manager no longer reports the contact as in the roster.
        /// </summary>
        private void OnContactRemoved(Contact c) 
        {
            lock (PendingAdds)
            { 
                if (m_DelayUpdates)
                {
                    PendingRemoves.Add(c);
                    return;
                }

                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    GetUpdateContactViewModel(c.Identifier);
                });
            }
            SafelyRaisePropertyChanged("RosterGroups");
            SafelyRaisePropertyChanged("RosterIsShort");
            SafelyRaisePropertyChanged("RosterGroupsEmpty");
        }

        private void OnContactBlockStatusChanged(BlockStatusEventArgs args)
        {
            // Block changes are never queued in delayed mode. The re-sync and the notifications
            // both run in the UI action.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                GetUpdateContactViewModel(args.ContactChanged.Identifier);
                SafelyRaisePropertyChanged("RosterGroups");
                SafelyRaisePropertyChanged("RosterIsShort");
                SafelyRaisePropertyChanged("RosterGroupsEmpty");
            });  
        }

        /// <summary>
        /// Returns null for a null identifier. Otherwise it fetches the current Contact, reuses or
        /// creates its cached view model and makes both lists match the contact's flags. For
        /// example, when a roster contact becomes blocked, it is added to the blocked list and
        /// removed from the roster. Unblocking it reverses both steps.
        /// </summary>
        private ContactViewModel GetUpdateContactViewModel(string identifier)
        {
            lock (m_CVMTable)
            {
                if (identifier == null)
                    return null;

                // The identifier is reduced to its Jid Identifier form before the cache check and
                // the manager lookup.
                identifier = Jid.FromString(identifier).Identifier;

                ContactViewModel cvm = null;
                Contact c = m_ContactManager.GetContact(identifier);

                if (!m_CVMTable.ContainsKey(identifier))
                {
                    cvm = new ContactViewModel(c, m_ContactManager);
                    m_CVMTable.Add(c.Identifier, cvm);
                    // Each new view model is watched for property changes until Cleanup.
                    cvm.PropertyChanged += OnContactChanged;
                }
                else
                {
                    cvm = m_CVMTable[identifier];
                }

                // Blocked-list membership follows c.IsBlocked exactly, and duplicates are
                // prevented by the Contains check.
                lock (m_BlockedContacts)
                {
                    if (c.IsBlocked)
                    {
                        if (!m_BlockedContacts.Contains(cvm))
                            m_BlockedContacts.Add(cvm);
                    }
                    else if (m_BlockedContacts.Contains(cvm))
                    {
                        m_BlockedContacts.Remove(cvm);
                    }
                }

                lock (m_Roster)
                {
                    // A contact must be in the roster and not blocked to be listed. Group contacts
                    // are never added.
                    if (c.IsInRoster && !c.IsBlocked)
                    {
                        if (!c.IsGroup && !m_Roster.Contains(cvm))
                            m_Roster.Add(cvm);
                    }
                    else if (m_Roster.Contains(cvm))
                    {
                        m_Roster.Remove(cvm);
                    }
                }

                return cvm;
            }
        }

        /// <summary>
        /// Every caller, not only event handlers, also re-sorts the contact into the lists.
        /// </summary>
        public ContactViewModel GetContactViewModel(string identifier)
        {
            return GetUpdateContactViewModel(identifier);
        }

        private void OnContactChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Reacts only to DisplayName changes on view models that are in the roster.
            if (((ContactViewModel)sender).IsInRoster && e.PropertyName.Equals("DisplayName"))
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                });
            }
        }

        public System.ComponentModel.ICollectionView Roster
        {
            get { return m_RosterView.View; }
        }

        /// <summary>
        /// Each read enumerates RosterGroups again. For example, Anna, Adam and Bob give groups A
        /// and B, so the result is true.
        /// </summary>
        public bool RosterIsShort { get { return RosterGroups.Count() <= 2; } }
        public bool RosterGroupsEmpty { get { return RosterGroups.Count() == 0; } }
        /// <summary>
        /// The loading text shows only until the first flush ends delayed mode.
        /// </summary>
        public string RosterGroupsEmptyText { get { return m_DelayUpdates ? "Loading..." : "You have no contacts"; } }

        public IEnumerable<ListGroup<ContactViewModel>> RosterGroups
        {
            get
            {
                // Sorting by DisplayName before grouping keeps names ordered inside each
                // FirstInitial group. The groups are then ordered by key, and the query is
                // deferred over m_Roster.
                return m_Roster.OrderBy(contact => contact.DisplayName).GroupBy(contact => contact.FirstInitial)
                    .OrderBy(c => c.Key).Select(c => new ListGroup<ContactViewModel>(c.Key, c));
            }
        }

        public List<ContactViewModel> AllContacts
        {
            // Each read builds a new list. It calls GetContactViewModel for every contact, so
            // reading it also creates and re-sorts view models.
            get { return m_ContactManager.AllContacts.OrderBy(c => c.DisplayName).Select(c => GetContactViewModel(c.Identifier)).ToList(); }
        }

        public List<ContactViewModel> FriendContacts
        {
            // Friends with blocked contacts left out, sorted by DisplayName.
            get { return m_ContactManager.Friends.Where(c => !c.IsBlocked).OrderBy(c => c.DisplayName).Select(c => GetContactViewModel(c.Identifier)).ToList(); }
        }

        public List<ContactViewModel> RosterContacts
        {
            // Like FriendContacts, but group contacts are also left out.
            get { return m_ContactManager.Friends.Where(c => !c.IsGroup && !c.IsBlocked).OrderBy(c => c.DisplayName).Select(c => GetContactViewModel(c.Identifier)).ToList(); }
        }

        public List<ContactViewModel> GroupableContacts
        {
            get 
            {
                // The user's own account is left out by comparing each Identifier with the account
                // Jid.
                string myjid = ViewModelLocator.AccountStatic.Jid;
                return m_ContactManager.Friends.Where(c => !c.IsGroup && !c.IsBlocked && !c.Identifier.Equals(myjid)).OrderBy(c => c.DisplayName).Select(c => GetContactViewModel(c.Identifier)).ToList(); 
            }
        }

        public List<ContactViewModel> BlockableContacts
        {
            get 
            { 
                string myjid = ViewModelLocator.AccountStatic.Jid;
                // Unlike GroupableContacts, this draws from AllContacts, so contacts outside the
                // friends list can be blocked too.
                return m_ContactManager.AllContacts.Where(c => !c.IsGroup && !c.IsBlocked && !c.Identifier.Equals(myjid)).OrderBy(c => c.DisplayName).Select(c => GetContactViewModel(c.Identifier)).ToList(); 
            }
        }

        public ObservableCollection<ContactViewModel> RosterView
        {
            get{
                // Returns the raw, unsorted collection, unlike Roster, which returns the sorted
                // view.
                return m_Roster;
            }
        }

        public System.ComponentModel.ICollectionView BlockedContacts
        {
            get { return m_BlockedContactsView.View; }
        }
    }
}
