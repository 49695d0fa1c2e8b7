/*
 * Contract for the contact store: lookups, friend and block lists with their requests, bulk
 * updates from storage, and events for added, updated or refreshed contacts and for friend, block
 * and picture changes.
 */
using System;
using System.Collections.Generic;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Stanzas;
using Fendelix.Phone.Core.Stanzas.Incoming;
using Fendelix.Phone.Core.Stanzas.Outgoing;
using Fendelix.Phone.Core.Storage;

namespace Fendelix.Phone.Core
{
    public interface IContactManager
    {
        event Action<string> OnProfilePictureUpdated;

        event Action<Contact> OnContactAdded;

        event Action<Contact> OnContactUpdated;

        /// <summary>
        /// GroupManager reacts to this by leaving each group that has no members.
        /// </summary>
        event Action OnFullContactUpdate;

        event Action OnContactsUpdated;

        event System.Action<FriendStatusEventArgs> OnFriendStatusChanged;

        event System.Action<BlockStatusEventArgs> OnBlockStatusChanged;

        long LastUpdatedTimestamp { get; }

        IEnumerable<Contact> AllContacts { get; }

        IEnumerable<Contact> Friends { get; }

        IEnumerable<Contact> Blocked { get; }

        void FindContact(string username, AsyncCallback callback);

        /// <summary>
        /// GroupManager writes its group changes through this method, mostly as an edited copy of
        /// the stored group.
        /// </summary>
        Contact AddUpdateContact(Contact contact);

        Contact GetContact(string identifier);

        Contact GetExistingContact(string identifier);

        /// <summary>
        /// GroupManager passes false and treats null as a group it does not know.
        /// </summary>
        Contact GetGroup(string identifier, bool createStub);

        void SuggestFriends(AsyncCallback callback);

        void AddFriend(string identifier, AsyncCallback callback);

        void RemoveFriend(string identifier, AsyncCallback callback);

        void UpdateContacts(ContactStorageContext cdc);

        void RequestContactUpdates();

        void BlockContact(string identifier, AsyncCallback callback);

        void UnblockContact(string identifier, AsyncCallback callback);

        void Setup(INetworkManager network, IConversationManager convo);

        void Authorize(Credentials credentials);

        void Teardown();

        void PrepareForBackground();

        void SetGroupOriginator(string groupId, string originator);
    }
}
