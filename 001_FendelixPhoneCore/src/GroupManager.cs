/*
 * Keeps group contacts in step with the server. Setup stores the network, conversation and contact
 * managers and subscribes to three contact events, which Teardown removes again, so Setup has to
 * run before any other call. Added or updated groups in the roster get their conversation opened,
 * and groups that need an ack get one sent; a full contact refresh leaves each group that has no
 * members. Each request method builds a stanza, hooks its state changes and sends it; on a reply
 * the stored group is written back through AddUpdateContact and the callback gets a
 * RequestAsyncResult.
 */
using System;
using System.Linq;
using Fendelix.Phone.Core.Stanzas;
using Fendelix.Phone.Core.Stanzas.Incoming;
using Fendelix.Phone.Core.Stanzas.Outgoing;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Net;

namespace Fendelix.Phone.Core
{
    public class GroupManager : IGroupManager
    {
        private ILogger Logger;

        private INetworkManager m_Network;
        private IContactManager m_ContactManager;
        private IConversationManager m_ConvoManager;


        public GroupManager(ILogger logger)
        {
            this.Logger = logger;
        }

        /// <summary>
        /// Calling Setup twice subscribes the handlers twice, so each contact event would then run
        /// them twice.
        /// </summary>
        public void Setup(INetworkManager network, IConversationManager conversationManager, IContactManager contactManager)
        {
            m_Network = network;
            m_ContactManager = contactManager;
            m_ConvoManager = conversationManager;

            m_ContactManager.OnContactAdded += OnContactAdded;
            m_ContactManager.OnContactUpdated += OnContactUpdated;
            m_ContactManager.OnFullContactUpdate += OnFullContactUpdate;
        }

        public void Authorize(Credentials credentials)
        {
        }

        /// <summary>
        /// Handlers attached to requests already sent stay in place, so their replies still update
        /// contacts after this.
        /// </summary>
        public void Teardown()
        {
            m_ContactManager.OnContactAdded -= OnContactAdded;
            m_ContactManager.OnContactUpdated -= OnContactUpdated;
            m_ContactManager.OnFullContactUpdate -= OnFullContactUpdate;
        }

        public void PrepareForBackground()
        {
        }

        #region Group Heartbeat Process

        /// <summary>
        /// Non-group contacts are ignored. An ack reply stores a copy with RequireAck cleared, so a
        /// later event for the same group does not send another ack.
        /// </summary>
        private void OnContactAdded(Contact contact)
        {
            if (contact.IsGroup)
            {
                if ((contact.IsGroup && contact.IsInRoster))
                {
                    m_ConvoManager.OpenConversation(contact.Identifier);
                }
                if (contact.RequireAck)
                {
                    AckGroup(contact.Identifier);
                }
            }
        }

        /// <summary>
        /// Handled the same way as an added contact, so a group that joins the roster through an
        /// update also gets its conversation.
        /// </summary>
        private void OnContactUpdated(Contact contact)
        {
            if (contact.IsGroup)
            {
                if ((contact.IsGroup && contact.IsInRoster))
                {
                    m_ConvoManager.OpenConversation(contact.Identifier);
                }
                if (contact.RequireAck)
                {
                    AckGroup(contact.Identifier);
                }
            }
        }

        /// <summary>
        /// The contacts are copied into a list first, so the loop does not walk the live collection
        /// while the contact manager changes it.
        /// </summary>
        private void OnFullContactUpdate()
        {
            var contacts = m_ContactManager.AllContacts.ToList();
            foreach (var contact in contacts)
            {
                if (contact.IsGroup && contact.GroupMembers.Count == 0)
                {
                    LeaveGroup(null, contact.Identifier);
                }
            }
        }

        /// <summary>
        /// A reply clears RequireAck on the stored group. An exception changes nothing, so the flag
        /// stays set and the next added or updated event for that group sends another ack. Other
        /// states are ignored.
        /// </summary>
        public void AckGroup(string groupid)
        {
            var req = new GroupAckRequest(groupid);
            req.OnStateChanged += (stanza, args) =>
            {
                switch (args.NewState)
                {
                    case OutgoingXmppStanza.STATE_RESPONDED:
                        // Passing false skips a group missing locally instead of creating it. The
                        // RequireAck check avoids writing a copy when a duplicate reply arrives.
                        var existing = m_ContactManager.GetGroup(req.GroupJid, false);
                        if (existing != null && existing.RequireAck)
                        {
                            var newContact = existing.CreateCopy();
                            newContact.RequireAck = false;
                            m_ContactManager.AddUpdateContact(newContact);
                        }
                        break;
                    case OutgoingXmppStanza.STATE_EXCEPTION:
                        break;
                }
            };
            m_Network.SendStanza(req);
        }

        #endregion
        #region Group Modification

        /// <summary>
        /// On a reply the invited contact is added to a copy of the stored group. The callback gets
        /// a success result carrying the group id even when the group is not stored locally; an
        /// exception gives a result with the error text and code.
        /// </summary>
        public void AddUserToGroup(AsyncCallback callback, string groupid, string invitedContact)
        {
            var request = new GroupAddUserRequest(groupid, invitedContact);
            request.OnStateChanged += (stanza, args) =>
            {
                RequestAsyncResult iar = null;
                switch (args.NewState)
                {
                    case OutgoingXmppStanza.STATE_RESPONDED:
                        var existing = m_ContactManager.GetGroup(request.GroupJid, false);
                        if (existing != null)
                        {
                            var newContact = existing.CreateCopy();
                            newContact.AddMember(request.InvitedContact);
                            m_ContactManager.AddUpdateContact(newContact);
                        }

                        iar = new RequestAsyncResult(request.GroupJid);
                        break;
                    case OutgoingXmppStanza.STATE_EXCEPTION:
                        iar = new RequestAsyncResult(request.GroupJid, request.ErrorText, request.ErrorCode);
                        break;
                    // Any other state returns early, so the callback runs only for the responded
                    // and exception states, and a null callback is skipped.
                    default:
                        return;
                }

                if(callback != null)
                    callback(iar);
            };
            m_Network.SendStanza(request);
        }

        /// <summary>
        /// When the reply carries a group, it is stored and the current chat's conversation is
        /// upgraded to it. Without a group in the reply the callback still gets a success result.
        /// Failures report ErrorContext in place of the group id.
        /// </summary>
        public void CreateGroup(AsyncCallback callback, string groupname, string currentChatContact, string invitedContact)
        {
            var request = new GroupCreationRequest(groupname, currentChatContact, invitedContact);
            request.OnStateChanged += (stanza, args) =>
            {
                RequestAsyncResult iar = null;
                switch (args.NewState)
                {
                    case OutgoingXmppStanza.STATE_RESPONDED:
                        if (request.Group != null)
                        {
                            m_ContactManager.AddUpdateContact(request.Group);
                            m_ConvoManager.UpgradeToGroup(currentChatContact, request.Group.Identifier);
                        }
                        iar = new RequestAsyncResult(request.GroupJid);
                        break;
                    case OutgoingXmppStanza.STATE_EXCEPTION:
                        iar = new RequestAsyncResult(request.ErrorContext, request.ErrorText, request.ErrorCode);
                        break;
                    default:
                        return;
                }
                if(callback != null)
                    callback(iar);
            };
            m_Network.SendStanza(request);
        }

        /// <summary>
        /// Leaving does not delete the group. Its stored copy is marked as out of the roster, which
        /// also stops the contact handlers from opening its conversation.
        /// </summary>
        public void LeaveGroup(AsyncCallback callback, string groupid)
        {
            Contact existing;
            var request = new GroupLeaveRequest(groupid);
            request.OnStateChanged += (stanza, args) =>
            {
                RequestAsyncResult iar = null;
                switch (args.NewState)
                {
                    case OutgoingXmppStanza.STATE_RESPONDED:
                        existing = m_ContactManager.GetGroup(request.GroupJid, false);
                        if (existing != null)
                        {
                            var newContact = existing.CreateCopy();
                            newContact.IsInRoster = false;
                            m_ContactManager.AddUpdateContact(newContact);
                        }

                        iar = new RequestAsyncResult(request.GroupJid);
                        break;
                    case OutgoingXmppStanza.STATE_EXCEPTION:
                        iar = new RequestAsyncResult(request.GroupJid, request.ErrorText, request.ErrorCode);
                        // Not being a member, or the group being deleted, counts as left locally:
                        // the group is marked out of the roster as well, yet the callback still
                        // gets the error result. Other errors leave the contact as it is.
                        if (request.ErrorCode == GroupLeaveRequest.ERROR_CODE_NOT_MEMBER || request.ErrorCode == GroupLeaveRequest.ERROR_CODE_GROUP_DELETED)
                        {
                            existing = m_ContactManager.GetGroup(request.GroupJid, false);
                            if (existing != null)
                            {
                                var newContact = existing.CreateCopy();
                                newContact.IsInRoster = false;
                                m_ContactManager.AddUpdateContact(newContact);
                            }
                        }
                        break;
                    default:
                        return;
                }
                if (callback != null)
                    callback(iar);
            };
            m_Network.SendStanza(request);
        }

        #endregion
    }
}
