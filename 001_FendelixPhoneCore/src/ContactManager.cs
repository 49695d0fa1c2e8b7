/*
 * Keeps an in-memory map of contacts keyed by identifier, loads it from a storage context and
 * keeps it in step with the server through roster requests. Placeholder stub contacts are filled
 * in one lookup at a time. Setup wires the network and conversation managers, Authorize hooks the
 * roster request to the conversation manager's stream-init event, and UpdateContacts attaches
 * storage. Each merge of a contact goes through AddUpdateContact, which copies the incoming
 * contact onto the stored instance and decides which events to raise. Requests go out through the
 * network manager, their results are applied in OnStateChanged handlers on the "Responded" or
 * "Exception" states, and public operations report back through an AsyncCallback.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;

using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.Core.Stanzas;
using Fendelix.Phone.Core.Stanzas.Outgoing;

#endregion

namespace Fendelix.Phone.Core {
    public class ContactManager : IContactManager {
		#region Members
		/// <summary>
		/// Holds the one stored instance of each contact, and its object is also the lock for
		/// lookups and merges. Callers get the stored instance back, so any update must pass in a
		/// copy.
		/// </summary>
		private Dictionary<string, Contact> m_Contacts;
		private INetworkManager m_Network;
		private IConversationManager m_Convo;
		private ILogger Logger;
        /// <summary>
        /// Identifiers whose contact-info lookup is in flight. An entry is added when a request is
        /// sent and removed when it responds or fails, so the same stub is never looked up twice at
        /// once. It is guarded by m_StubLock, not by the m_Contacts lock.
        /// </summary>
        private Dictionary<string, bool> m_StubRequestsPending = new Dictionary<string, bool>();
        private Object m_StubLock = new Object();

        #endregion


        /// <summary>
        /// Each event starts with an empty handler so it can be raised without a null check.
        /// </summary>
        public event Action<String> OnProfilePictureUpdated = (a) => { };
        public event Action OnContactsUpdated = () => { };
        public event Action OnFullContactUpdate = () => { };
        public event Action<Contact> OnContactAdded = (a) => { };
        public event Action<Contact> OnContactUpdated = (a) => { };
        public event Action<FriendStatusEventArgs> OnFriendStatusChanged = (a) => { };
        public event Action<BlockStatusEventArgs> OnBlockStatusChanged = (a) => { };

        public Storage.ContactStorageContext ContactStorageContext { get; private set; }
        /// <summary>
        /// Server timestamp of the last roster sync; a value of 0 asks for the whole roster.
        /// </summary>
        public long LastUpdatedTimestamp { get; private set; }
		#region	Properties
		public IEnumerable<Contact> AllContacts
		{
			// Returns a snapshot list, so callers can enumerate it while the map changes.
			get	{ return m_Contacts.Values.ToList(); }
		}

		public IEnumerable<Contact> Friends
		{
			get { return m_Contacts.Values.Where((contact) => contact.IsInRoster).ToList(); }
		}

		public IEnumerable<Contact> Blocked
		{
			get { return m_Contacts.Values.Where((contact) => contact.IsBlocked).ToList(); }
		}
		#endregion


		#region Constructor
		public ContactManager(ILogger logger) {
			this.Logger = logger.Get("Contacts");
			m_Contacts = new Dictionary<string, Contact>();
		}
		#endregion

        #region IContactManager
        /// <summary>
        /// Must run before Authorize or any request, since both use the managers stored here.
        /// </summary>
        public void Setup(INetworkManager network, IConversationManager convo)
        {
            m_Network = network;
            m_Convo = convo;

            // Each new session restarts stub filling, which picks up stubs left behind by failed
            // lookups.
            m_Network.OnSessionOpened += OnSessionOpened;
        }
        
        private void OnSessionOpened() {
            UpdateContactStubs();
        }
        
        public void Authorize(Credentials credentials)
        {
            // Removing the handler first keeps a repeated Authorize from subscribing the roster
            // request twice.
            m_Convo.OnStreamInitQosReturned -= RequestContactUpdates;
            m_Convo.OnStreamInitQosReturned += RequestContactUpdates;
        }

		public void Teardown()
		{
            // The storage context only exists after UpdateContacts(ContactStorageContext) has run;
            // before that there is nothing to save.
            if (ContactStorageContext != null) 
                ContactStorageContext.ForceSave(true);
		}
		

		public void PrepareForBackground()
		{
            if (ContactStorageContext != null)
                ContactStorageContext.ForceSave(true);
		}
        #endregion

        #region Contact Stub methods
        /// <summary>
        /// Sends at most one lookup per call. The response handler calls back into this method, so
        /// stubs are filled one after another. While more than 10 lookups are pending it returns
        /// without sending.
        /// </summary>
        protected void UpdateContactStubs()
        {
            lock (m_StubLock)
            {
                if (m_StubRequestsPending.Count > 10)
                {
                    Logger.Debug("Skipping stub request, waiting for pending responses");
                    return;
                }

                // Groups are skipped, and so are stubs that already have a lookup pending.
                Contact contact = m_Contacts.Values.Where(c => c.IsStub && !c.IsGroup && !m_StubRequestsPending.ContainsKey(c.Identifier)).FirstOrDefault();
                if (contact != null)
                {
                    UpdateContactInfo(contact);
                }
            }

        }      

        protected void UpdateContactInfo(Contact contact)
        {
            Logger.Debug("Updating contact info for {0}", contact.Identifier);
            // The key is added before sending, so a concurrent call cannot pick the same stub.
            // Dictionary.Add throws if the key is already present.
            m_StubRequestsPending.Add(contact.Identifier, true);
            GetContactInfoRequest request = GetContactInfoRequest.requestByJid(contact.Identifier);
            request.OnStateChanged += (stanza, args) => {
                switch (args.NewState)
                {
                    case "Responded":
                        //Update our contact list
                        this.AddUpdateContact(request.Contact, false);
                        lock (m_StubLock)
                            m_StubRequestsPending.Remove(contact.Identifier);
                        // Chains to the next stub once this one has been applied.
                        UpdateContactStubs();
                        break;

                    case "Exception":
                        //Error 202 on the outgoing stanza means no contact found, which for us means either blocked identifier or group
                        if (stanza.ErrorCode == GetContactInfoRequest.ERROR_CODE_JID_NOT_FOUND)
                        {
                            // A not-found identifier containing the groups domain is turned into a
                            // group by merging a copy with IsGroup set. Any other not-found
                            // identifier is dropped from the map and from storage.
                            if (contact.Identifier.IndexOf("@groups.fendelix.com") > 0)
                            {
                                var group = contact.CreateCopy();
                                group.IsGroup = true;
                                AddUpdateContact(group);
                            }
                            else
                            {
                                m_Contacts.Remove(contact.Identifier);
                                if (ContactStorageContext != null)
                                    ContactStorageContext.Remove(contact);
                            }

                            OnContactsUpdated();
                        }

                        lock (m_StubLock)
                            m_StubRequestsPending.Remove(contact.Identifier);
                        // After another error (a timeout, a server error) the stub is still a stub:
                        // asking again now would fail the same way, so it waits for the next
                        // session or roster update.
                        if (stanza.ErrorCode == GetContactInfoRequest.ERROR_CODE_JID_NOT_FOUND)
                            UpdateContactStubs();
                        break;
                }

            };

            m_Network.SendStanza(request);
        }
        #endregion

        #region Contact Lookup/Update
        /// <summary>
        /// Looks up under the m_Contacts lock. When the identifier is missing and createStub is
        /// true, a stub is stored and a lookup started, so the caller gets a placeholder at once
        /// that is filled in later. Returns null only when the identifier is missing and createStub
        /// is false.
        /// </summary>
        protected Contact GetOrCreateContact(string identifier, bool createStub)
        {
            lock (m_Contacts)
            {
                if (m_Contacts.ContainsKey(identifier))
                    return m_Contacts[identifier];
                
                else if (createStub) 
                {
                    var stub = Contact.CreateStub(identifier);
                    AddUpdateContact(stub);
                    // Called while holding m_Contacts, so the lock order here is m_Contacts and
                    // then m_StubLock.
                    UpdateContactStubs();
                    return stub;
                }    
            }

            return null;
        }

        /// <summary>
        /// Returns the stored contact, or a new stub if the identifier is unknown.
        /// </summary>
        public Contact GetContact(string identifier)
        {
            return GetOrCreateContact(identifier, true);
        }

        public Contact GetExistingContact(string identifier)
        {
            return GetOrCreateContact(identifier, false);
        }

        public Contact AddUpdateContact(Contact contact)
        {
            return AddUpdateContact(contact, true);
        }

        protected Contact AddUpdateContact(Contact c, bool overwriteRoster)
        {
            return AddUpdateContact(c, overwriteRoster, true);
        }

        protected Contact AddUpdateContact(Contact c, bool overwriteRoster, bool notify)
        {
            Contact contact;
            bool wasInRoster, wasNewContact, wasPicUpdated;
            wasInRoster = wasNewContact = wasPicUpdated = false;
            
            lock (m_Contacts)
            {
                // Monitor locks are reentrant, so GetExistingContact can take m_Contacts again on
                // this thread.
                contact = GetExistingContact(c.Identifier);
                if (contact != null) /* Update */
                {
                    // Merging the stored instance onto itself would make the picture-timestamp
                    // check always match, so callers must pass a copy such as the one CreateCopy
                    // gives.
                    if (Object.ReferenceEquals(c, contact))
                        throw new ArgumentException("You cannot provide an existing contact for updating, you must provide a copy.");

                    //Indicates that this will now be a roster change event
                    wasInRoster = contact.IsInRoster;
                    // A picture counts as updated only when the incoming contact has one and its
                    // timestamp differs. With equal timestamps, no picture event is raised.
                    if (c.HasProfilePic && 
                        !c.DisplayPicTimestamp.Equals(contact.DisplayPicTimestamp))
                        wasPicUpdated = true;

                    // An exception from Copy is logged and swallowed, and the events below still
                    // fire from the flags gathered before it. OnContactUpdated is raised inside
                    // the lock whatever notify is.
                    try
                    {
                        contact.Copy(c, overwriteRoster);
                        OnContactUpdated(contact);
                    }
                    catch (Exception exception)
                    {
                        Logger.Exception(String.Format("Error Add/Updating contact {0}", c.Identifier), exception);
                    }
                }

                else /* Add */
                {
                    wasNewContact = true;
                    // A new contact is stored as given, so the caller's object becomes the stored
                    // instance. No OnContactUpdated is raised for an add.
                    contact = c;
                    m_Contacts.Add(contact.Identifier, contact);
                }
            }

            //Fire events if needed
            if (notify)
            {
                if (wasPicUpdated)
                {
                    OnProfilePictureUpdated(contact.Identifier);
                }
                if (wasNewContact)
                {
                    OnContactAdded(contact);
                }
                // A new contact counts as not previously in the roster. So a new contact with
                // IsInRoster true raises both OnContactAdded and OnFriendStatusChanged(true).
                if (wasInRoster == false && contact.IsInRoster == true)
                {
                    OnFriendStatusChanged(new FriendStatusEventArgs(contact, true));
                }
                else if (wasInRoster == true && contact.IsInRoster == false)
                {
                    OnFriendStatusChanged(new FriendStatusEventArgs(contact, false));
                }
            }
            
            return contact;
        }
        #endregion


        #region Contact Storage
        /// <summary>
        /// Loads the stored contacts into the map, restores the sync timestamp, starts stub filling
        /// and then attaches the storage context. Contacts with a null or empty identifier are
        /// skipped, and Dictionary.Add throws if an identifier is already in the map.
        /// </summary>
        public void UpdateContacts(ContactStorageContext cdc)
        {
            this.ContactStorageContext = cdc;

            var timestampLookup = Timing.BeginMeasure("Timestamp Query");
            var timestamp = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Contact_LastUpdateTime) as long?;
            Timing.EndMeasure(timestampLookup);

            IList<Contact> conts = cdc.Items;

            var firingEvents = Timing.BeginMeasure("Firing Update");

            foreach (var contact in conts)
            {
                if (!String.IsNullOrEmpty(contact.Identifier))
                    m_Contacts.Add(contact.Identifier, contact);
            }
            // A missing setting becomes 0, so the next RequestContactUpdates asks for the full
            // roster. The loaded value is then saved back unchanged.
            LastUpdatedTimestamp = timestamp.HasValue ? timestamp.Value : 0;
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Contact_LastUpdateTime, timestamp);

            UpdateContactStubs();
            Timing.EndMeasure(firingEvents);


            var contextAttach = Timing.BeginMeasure("Attaching Contact DC");
            cdc.Attach(this);
            Timing.EndMeasure(contextAttach);
        }

        /// <summary>
        /// Merges a roster batch with overwriteRoster true, raises OnContactsUpdated once per batch
        /// when notify is set, and stores the server timestamp even when contacts is null.
        /// </summary>
        private void UpdateContacts(IEnumerable<Contact> contacts, long timestamp, bool notify)
        {
            if (contacts != null)
            {
                foreach (Contact contact in contacts)
                    AddUpdateContact(contact, true, notify);
            }

            if (notify)
            {
                OnContactsUpdated();
            }
            //We overwrite the last timestamp we retrieved contact updates with whatever the 
            //server has told us we should be at, so if we get removed contacts we will 
            //still properly update to the latest timestamp.
            LastUpdatedTimestamp = timestamp;
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Contact_LastUpdateTime, timestamp);

            UpdateContactStubs();
        }

        /// <summary>
        /// Removed entries stay in the map with IsInRoster false, which raises
        /// OnFriendStatusChanged(false) through AddUpdateContact. Identifiers not in the map are
        /// ignored.
        /// </summary>
        private void RemoveFriends(IEnumerable<string> contacts)
        {
            if (contacts != null)
            {
                foreach (string jid in contacts)
                {
                    Contact currentContact = GetExistingContact(jid);
                    if (currentContact != null)
                    {
                        var newContact = currentContact.CreateCopy();
                        newContact.IsInRoster = false;
                        AddUpdateContact(newContact);
                    }
                }
            }
        }

        /// <summary>
        /// Asks for roster changes since timestamp. On a response, updated contacts and then
        /// updated groups are merged, each batch saving request.TimeStamp, and then removed
        /// contacts and groups lose their roster status.
        /// </summary>
        public void RequestContactUpdates(long timestamp)
        {
            RosterRequestv5 request = new RosterRequestv5(timestamp);

            request.OnStateChanged += (stanza, args) => {
                switch (args.NewState)
                {
                    //Execute the next few sync events
                    case "Responded":
                        Logger.Info("Roster retruned with updatedContacts={0}, updatedGroups={1}, removedContacts={2}, removedGroups={3}",
                            request.UpdatedContacts.Count(),
                            request.UpdatedGroups.Count(),
                            request.RemovedContacts.Count(),
                            request.RemovedGroups.Count());
                        UpdateContacts(request.UpdatedContacts, request.TimeStamp, true);
                        UpdateContacts(request.UpdatedGroups, request.TimeStamp, true);
                        RemoveFriends(request.RemovedContacts);
                        RemoveFriends(request.RemovedGroups);
                        // Only a request that started from 0 raises OnFullContactUpdate.
                        if (timestamp == 0)
                            OnFullContactUpdate();
                        break;

                    case "Exception":
                        // A failed roster request changes nothing and the stored timestamp stays,
                        // so the next request asks for the same range again.
                        break;
                }
            };

            m_Network.SendStanza(request);
        }


        
        public void RequestContactUpdates()
        {
            // An empty map forces a full sync. With no contacts the value is 0 even if a timestamp
            // is stored; with contacts and LastUpdatedTimestamp 1234 it asks for changes since
            // 1234.
            RequestContactUpdates(m_Contacts.Count == 0 ? 0 : LastUpdatedTimestamp);
        }
        #endregion

        #region Add/Remove Contacts, Network Updates
        /// <summary>
        /// Looks a contact up by username. On success it merges the result and passes the stored
        /// contact to callback; on failure it passes null with the error text and code.
        /// </summary>
        public void FindContact(string username, AsyncCallback callback)
        {
            var request = GetContactInfoRequest.requestByUsername(username);
            request.OnStateChanged += (stanza, args) => {
                RequestAsyncResult result = null;
                Contact c;
                switch (args.NewState)
                {
                    case "Responded":
                        c = AddUpdateContact(request.Contact, false);
                        result = new RequestAsyncResult(c);
                        break;

                    case "Exception":
                        result = new RequestAsyncResult(null, request.ErrorText, request.ErrorCode);
                        break;

                    // Intermediate states return without calling the callback, so it runs only on
                    // a final state.
                    default:
                        return;
                }

                callback(result);
            };
            
            m_Network.SendStanza(request);
        }

        public void SuggestFriends(AsyncCallback callback)
        {
            var request = new SocialGraphMatchingRequest();
            request.OnStateChanged += (stanza, args) =>
            {
                RequestAsyncResult result = null;
                switch (args.NewState)
                {
                    case "Responded":
                        // Each suggestion is merged, but the result carries
                        // request.SuggestedContacts itself. For contacts that were already known,
                        // these are not the stored instances.
                        foreach (Contact c in request.SuggestedContacts)
                        {
                            AddUpdateContact(c);
                        }
                        result = new RequestAsyncResult(request.SuggestedContacts);
                        break;

                    case "Exception":
                        result = new RequestAsyncResult(null, request.ErrorText, request.ErrorCode);
                        break;

                    default:
                        return;
                }

                callback(result);
            };

            m_Network.SendStanza(request);
        }


        public void AddFriend(string jid, AsyncCallback callback)
        {
            var request = new AddContactByJidRequest(jid);
            request.OnStateChanged += (stanza, args) =>
            {
                RequestAsyncResult result = null;
                switch (args.NewState)
                {
                    case "Responded":
                        // The returned contact is marked as in the roster before merging, so
                        // OnFriendStatusChanged(true) fires if it was not a friend before.
                        request.Contact.IsInRoster = true;
                        AddUpdateContact(request.Contact);
                        result = new RequestAsyncResult(request.Identifier);
                        break;

                    case "Exception":
                        result = new RequestAsyncResult(request.Identifier, request.ErrorText, request.ErrorCode);
                        break;

                    default:
                        return;
                }

                callback(result);
            };
            

            m_Network.SendStanza(request);


        }

        /// <summary>
        /// Returns without sending and without calling callback when the contact is unknown or not
        /// in the roster.
        /// </summary>
        public void RemoveFriend(string jid, AsyncCallback callback)
        {
            Contact contact = GetExistingContact(jid);
            if (contact == null || contact.IsInRoster == false)
                return;

            var request = new RosterDeletionRequest(new List<string> {jid});
           
            request.OnStateChanged += (stanza, args) =>
            {
                RequestAsyncResult result = null;
                switch (args.NewState)
                {
                    case "Responded":
                        foreach (string rid in request.ContactsToRemove)
                        {
                            // GetContact adds a stub if the identifier has left the map, so there
                            // is always a contact to copy.
                            Contact currentContact = GetContact(rid).CreateCopy();
                            currentContact.IsInRoster = false;
                            AddUpdateContact(currentContact);
                        }
                        result = new RequestAsyncResult(request.ContactsToRemove);
                        break;

                    case "Exception":
                        result = new RequestAsyncResult(request.ContactsToRemove, request.ErrorText, request.ErrorCode);
                        break;

                    default:
                        return;
                }

                callback(result);
            };
            
            m_Network.SendStanza(request);
        }

        public void BlockContact(string id, AsyncCallback callback) {
            var request = new BlockContactRequest(id);
            request.OnStateChanged += (stanza, args) =>
            {
                RequestAsyncResult result = null;
                switch (args.NewState)
                {
                    case "Responded":
                        // GetContact adds a stub for an unknown identifier, so blocking works for
                        // contacts not yet in the map.
                        Contact contact = GetContact(id).CreateCopy();
                        contact.IsBlocked = true;
                        AddUpdateContact(contact);
                        // The event receives the copy that was merged, not the stored instance
                        // that AddUpdateContact returns.
                        OnBlockStatusChanged(new BlockStatusEventArgs(contact, true));
                        result = new RequestAsyncResult(request.Jid);
                        break;

                    case "Exception":
                        result = new RequestAsyncResult(request.Jid, request.ErrorText, request.ErrorCode);
                        break;

                    default:
                        return;
                }

                callback(result);
            };

            m_Network.SendStanza(request);

        }
        public void UnblockContact(string id, AsyncCallback callback) {
            var request = new UnblockContactRequest(id);
            request.OnStateChanged += (stanza, args) =>
            {
                RequestAsyncResult result = null;
                switch (args.NewState)
                {
                    case "Responded":
                        Contact contact = GetContact(id).CreateCopy();
                        contact.IsBlocked = false;
                        AddUpdateContact(contact);
                        // The event receives the merged copy, as in BlockContact.
                        OnBlockStatusChanged(new BlockStatusEventArgs(contact, false));
                        result = new RequestAsyncResult(request.Jid);
                        break;

                    case "Exception":
                        result = new RequestAsyncResult(request.Jid, request.ErrorText, request.ErrorCode);
                        break;

                    default:
                        return;
                }

                callback(result);
            };

            m_Network.SendStanza(request);

        }
        #endregion

        #region Groups
        /// <summary>
        /// Returns existing groups as they are, and converts existing stubs in place by copying a
        /// group stub onto them. A missing identifier gets a new group stub when createStub is
        /// true, otherwise null. An existing contact that is neither a group nor a stub throws.
        /// </summary>
        public Contact GetGroup(string identifier, bool createStub)
        {
            lock (m_Contacts)
            {
                if (m_Contacts.ContainsKey(identifier))
                {
                    Contact c = m_Contacts[identifier];
                    if (c.IsGroup)
                        return c;
                    if (c.IsStub)
                    {
                        // The conversion happens in place, so references callers already hold
                        // become groups, and no events are raised for it.
                        c.Copy(Contact.CreateGroupStub(c.Identifier));
                        return c;
                    }
                    throw new Exception(String.Format("Something really weird happened, we expect a nongroup contact to be a group in GetGroup({0})", identifier));
                }
                    
                else if (createStub) 
                {
                    var stub = Contact.CreateGroupStub(identifier);
                    AddUpdateContact(stub);
                    return stub;
                }    
            }

            return null;
        }


        /// <summary>
        /// Creates a group stub if needed and sets the originator on the stored instance directly,
        /// bypassing AddUpdateContact. OnContactUpdated is raised while m_Contacts is still held.
        /// </summary>
        public void SetGroupOriginator(string groupId, string originator)
        {
            Contact c;

            lock (m_Contacts)
            {
                c = GetGroup(groupId, true);
                c.GroupOriginator = originator;
                OnContactUpdated(c);
            }
        }
		#endregion
    }
}
