/*
 * Backs a group screen: it holds one group contact and turns group operations (leave, add member,
 * create) into calls on the group manager, reporting each outcome through a success callback or a
 * localized error string. Contact, display name and picture lookups go through the contact manager
 * and the shared profile picture manager. The roster subscription made in the constructor relays
 * contact updates as OnContactsChanged until Cleanup removes it. A view model made without a group
 * gets one only when CreateGroup succeeds, and leaving or adding members reads the group's
 * identifier, so they need a group first.
 */
using System;
using System.Windows.Media.Imaging;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Stanzas.Outgoing;
using GalaSoft.MvvmLight.Threading;

namespace Fendelix.Phone.ViewModel
{
    public class GroupViewModel : ViewModelExtensions
    {
        /// <summary>
        /// The group this view model acts on; it may be null until CreateGroup succeeds, which
        /// replaces it.
        /// </summary>
        private Contact m_Group;
        private IContactManager m_ContactManager;
        private IConversationManager m_ConversationManager;
        private IGroupManager m_GroupManager;

        /// <summary>
        /// Starts with an empty handler, so raising the event needs no null check even when nothing
        /// has subscribed.
        /// </summary>
        public event ContactsChanged OnContactsChanged = () => { };

        public Contact Group
        {
            get { return m_Group; }
        }

        /// <summary>
        /// Accepts a null group, leaving m_Group unset; a non-null contact that is not a group
        /// throws at once.
        /// </summary>
        public GroupViewModel(Contact group, IGroupManager groupManager, IContactManager contactManager, IConversationManager conversationManager)
        {
            m_GroupManager = groupManager;
            m_ContactManager = contactManager;
            m_ConversationManager = conversationManager;
            m_ContactManager.OnContactsUpdated += OnRosterChanged;

            if (group != null)
            {
                //This class is designed to connect to a single group, so we want to fail quickly if we get the wrong type.
                if (!group.IsGroup)
                {
                    throw new Exception(@"Attempting to create GroupViewModel with a nongroup");
                }
                m_Group = group;
            }
        }

        public override void Cleanup()
        {
            // Removes the handler added in the constructor; without it the contact manager's event
            // would keep this instance referenced and keep calling OnRosterChanged.
            m_ContactManager.OnContactsUpdated -= OnRosterChanged;
            base.Cleanup();
        }

        private void OnRosterChanged()
        {
            OnContactsChanged();
        }

        public BitmapImage GetDisplayPicThumbnail(string identifier)
        {
            return ViewModelLocator.MainStatic.ProfilePicManager.GetProfilePicThumb(identifier);
        }

        public BitmapImage GetDisplayPic(string identifier)
        {
            // Unlike the thumbnail lookup, which passes the identifier straight through, the full
            // picture lookup first resolves the Contact by identifier.
            return ViewModelLocator.MainStatic.ProfilePicManager.GetProfilePicOrig(m_ContactManager.GetContact(identifier));
        }

        public string GetDisplayName(string identifier)
        {
            Contact contact = m_ContactManager.GetContact(identifier);
            // A contact whose display name is not known yet gets a placeholder string instead of a
            // name.
            if (!contact.HasDisplayName)
            {
                return "Retrieving Name...";
            }

            // Abbreviates the last name to its initial when it starts with a letter: first name
            // "Jo" and last name "Lee" gives "Jo L.", while an empty last name or one starting
            // with a digit or symbol gives just "Jo".
            if (!string.IsNullOrEmpty(contact.LastName) && Char.IsLetter(contact.LastName[0]))
            {
                return contact.FirstName + " " + contact.LastName[0] + ".";
            }

            return contact.FirstName;
        }
        
        public void LeaveGroup(Action successAction, Action<string> errorAction)
        {
            // The callback treats IsCompleted as success; otherwise the error code selects the
            // message, which always starts with the leave-failed header and is followed by a
            // specific reason or the generic stanza error text.
            m_GroupManager.LeaveGroup(result =>
            {
                var typedResult = result as RequestAsyncResult;
                if(result.IsCompleted)
                {
                    successAction();
                }
                else
                {
                    string errorMessage;
                    switch(typedResult.ErrorCode)
                    {
                        case GroupLeaveRequest.ERROR_CODE_GROUP_DELETED:
                            errorMessage = StaticResources.GetString("Group_Error_LeaveFailedHeader") + StaticResources.GetString("Group_Error_GroupDeleted");
                            break;
                        case GroupLeaveRequest.ERROR_CODE_NOT_MEMBER:
                            errorMessage = StaticResources.GetString("Group_Error_LeaveFailedHeader") + StaticResources.GetString("Group_Error_NotMember");
                            break;
                        default:
                            errorMessage = StaticResources.GetString("Group_Error_LeaveFailedHeader") + StaticResources.GetDefaultStanzaErrorMessage(typedResult.ErrorCode, typedResult.ErrorText, typedResult.AsyncState);
                            break;
                    }
                    errorAction(errorMessage);
                }
            }, m_Group.Identifier);
        }

        public void LeaveConversation(string convoPartnerId)
        {
            // This goes through the conversation manager alone, not the group manager.
            m_ConversationManager.DeleteConversation(convoPartnerId);
        }

        public void AddUserToGroup(Action successAction, Action<string> errorAction, string id)
        {
            // The added user's display name, looked up by id in each branch, fills the add-failed
            // header and, for the already-in-group and unsupported-client codes, the reason text
            // as well.
            m_GroupManager.AddUserToGroup(result =>
            {
                var typedResult = result as RequestAsyncResult;
                if(result.IsCompleted)
                {
                    successAction();
                }
                else
                {
                    string errorMessage;
                    switch(typedResult.ErrorCode)
                    {
                        case GroupAddUserRequest.ERROR_CODE_ALREADY_IN_GROUP:
                            errorMessage = StaticResources.GetFormattedString("Group_Error_AddFailedHeader", m_ContactManager.GetContact(id).DisplayName) + StaticResources.GetFormattedString("Group_Error_AlreadyInGroup", m_ContactManager.GetContact(id).DisplayName);
                            break;
                        case GroupAddUserRequest.ERROR_CODE_GROUP_FULL:
                            errorMessage = StaticResources.GetFormattedString("Group_Error_AddFailedHeader", m_ContactManager.GetContact(id).DisplayName) + StaticResources.GetString("Group_Error_GroupFull");
                            break;
                        case GroupAddUserRequest.ERROR_CODE_NOT_MEMBER:
                            errorMessage = StaticResources.GetFormattedString("Group_Error_AddFailedHeader", m_ContactManager.GetContact(id).DisplayName) + StaticResources.GetString("Group_Error_NotMember");
                            break;
                        case GroupAddUserRequest.ERROR_CODE_GROUP_DELETED:
                            errorMessage = StaticResources.GetFormattedString("Group_Error_AddFailedHeader", m_ContactManager.GetContact(id).DisplayName) + StaticResources.GetString("Group_Error_GroupDeleted");
                            break;
                        case GroupAddUserRequest.ERROR_CODE_UNSUPPORTED_CLIENT:
                            errorMessage = StaticResources.GetFormattedString("Group_Error_AddFailedHeader", m_ContactManager.GetContact(id).DisplayName) + StaticResources.GetFormattedString("Group_Error_UnsupportedClient", m_ContactManager.GetContact(id).DisplayName);
                            break;
                        case GroupAddUserRequest.ERROR_CODE_USER_BLOCKED:
                            errorMessage = StaticResources.GetFormattedString("Group_Error_AddFailedHeader", m_ContactManager.GetContact(id).DisplayName) + StaticResources.GetString("Group_Error_UserBlocked");
                            break;
                        default:
                            errorMessage = StaticResources.GetFormattedString("Group_Error_AddFailedHeader", m_ContactManager.GetContact(id).DisplayName) + StaticResources.GetDefaultStanzaErrorMessage(typedResult.ErrorCode, typedResult.ErrorText, typedResult.AsyncState);
                            break;
                    }

                    errorAction(errorMessage);
                }
            }, m_Group.Identifier, id);
        }

        public void CreateGroup(Action successAction, Action<string> errorAction, string convoPartner, string invitee)
        {
            // On success the new group's identifier arrives in AsyncState; when it is a string,
            // m_Group is replaced by the matching group before successAction runs, so that
            // callback already sees the new group.
            m_GroupManager.CreateGroup(result =>
            {
                var typedResult = result as RequestAsyncResult;
                if (result.IsCompleted)
                {
                    if (typedResult != null)
                    {
                        var groupID = typedResult.AsyncState as string;
                        if (groupID != null)
                        {
                            m_Group = m_ContactManager.GetGroup(groupID, false);
                        }
                    }
                    successAction();
                }
                else
                {
                    string errorMessage;
                    switch(typedResult.ErrorCode)
                    {
                        case GroupCreationRequest.ERROR_CODE_UNSUPPORTED_CLIENT:
                            // For this code AsyncState holds the identifier of the contact whose
                            // client is unsupported, used to name them in the message.
                            var unsuppID = typedResult.AsyncState as string;
                            errorMessage = StaticResources.GetString("Group_Error_CreateFailedHeader") + StaticResources.GetFormattedString("Group_Error_UnsupportedClient", m_ContactManager.GetContact(unsuppID).DisplayName);
                            break;
                        case GroupCreationRequest.ERROR_CODE_USER_BLOCKED:
                            errorMessage = StaticResources.GetString("Group_Error_CreateFailedHeader") + StaticResources.GetString("Group_Error_UserBlocked");
                            break;
                        default:
                            errorMessage = StaticResources.GetString("Group_Error_CreateFailedHeader") + StaticResources.GetDefaultStanzaErrorMessage(typedResult.ErrorCode, typedResult.ErrorText, typedResult.AsyncState);
                            break;
                    } 
                    errorAction(errorMessage);
                }
            }, null, convoPartner, invitee);
        }

        /// <summary>
        /// Signature of OnContactsChanged: it carries no arguments, so subscribers must read the
        /// contacts again themselves.
        /// </summary>
        public delegate void ContactsChanged();
    }
}
