/*
 * Contract for group requests and lifecycle, implemented by GroupManager. Setup must come before
 * the requests, and each request reports through its AsyncCallback, which may be null.
 */
using System;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Stanzas.Outgoing;

namespace Fendelix.Phone.Core
{
    public interface IGroupManager
    {
        void AddUserToGroup(AsyncCallback callback, string groupid, string invitedContact);

        void CreateGroup(AsyncCallback callback, string groupname, string currentChatContact, string invitedContact);

        void LeaveGroup(AsyncCallback callback, string groupid);

        void Setup(INetworkManager network, IConversationManager conversationManager, IContactManager contactManager);

        void Authorize(Credentials credentials);

        void Teardown();

        void PrepareForBackground();
    }
}
