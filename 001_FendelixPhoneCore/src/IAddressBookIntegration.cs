/*
 * Contract for uploading the phone's address book, either full or empty, with events for the start
 * of an upload, its completion and changes in entries, plus lifecycle calls.
 */
using System;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Stanzas.Incoming;
using Fendelix.Phone.Core.Stanzas.Outgoing;

namespace Fendelix.Phone.Core
{
    public interface IAddressBookIntegration
    {
        event Action<int> OnAddressBookUploadComplete;

        event Action OnAddressBookUploadStart;

        event Action<int> OnAddressBookUploadEntriesChanged;

        void Authorize(Credentials credentials);

        void Setup(INetworkManager comm);

        void Teardown();

        void PrepareForBackground();

        void SendFullAddressBookUploadRequest();

        void SendEmptyAddressBookUploadRequest();
    }
}
