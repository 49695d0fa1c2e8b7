/*
 * Contract for the user's account: the profile, login and registration, changes of email, name and
 * push preview, and a request for updates. Calls that take an AsyncCallback report their outcome
 * through it, and Setup receives the device id, the network and the conversation manager.
 */
using System;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Stanzas;
using Fendelix.Phone.Core.Stanzas.Incoming;
using Fendelix.Phone.Core.Stanzas.Outgoing;

namespace Fendelix.Phone.Core
{
    public interface IAccountManager
    {
        UserProfile Profile { get; }

        void Login(string username, string password, AsyncCallback callback);

        void Register(string firstName, string lastName, string username, string email, string password,
                       AsyncCallback callback);

        void RequestUpdates();

        void ChangeEmail(string email, AsyncCallback callback);

        void ChangeName(string first, string last, AsyncCallback callback);

        void ChangePreview(bool preview, AsyncCallback callback);

        void Authorize(Credentials credentials);

        void Setup(DeviceIdentifier deviceId, INetworkManager network, IConversationManager convo);

        void Teardown();

        void PrepareForBackground();
    }
}
