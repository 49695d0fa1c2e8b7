/*
 * Uploads the phone's contact email addresses and phone numbers to the server through the network
 * manager, in batched request stanzas, and reports progress through three events. Authorize starts
 * a full upload when the user has opted in and the last upload is at least ten days old.
 * SendFullAddressBookUploadRequest records the opt-in and the time, then searches contacts
 * asynchronously. The search's completion starts a thread running UploadFullAddressBook, which
 * splits entries into batches sent by CreateAndSendAddressBookUploadRequest. Each batch stays on a
 * shared waiting list, guarded by m_RepliesLock, until its state change reports Responded or
 * Exception; the upload ends once every batch is sent and the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Phone.UserData;
using System.Threading;

using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Stanzas;
using Fendelix.Phone.Core.Stanzas.Outgoing;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.Core.Helpers;

namespace Fendelix.Phone.Core
{
    /// <summary>
    /// Integrates with the Windows Phone Address Book API to help us manage our list of contacts.
    /// </summary>
    public class AddressBookIntegration : IAddressBookIntegration
    {
        // in days
        private const int ADDRESS_BOOK_UPDATE_INTERVAL_DAYS = 10;

        /// <summary>
        /// Set by Setup; every send goes through it, so Setup must run before Authorize or any
        /// upload call.
        /// </summary>
        private INetworkManager m_Comm;

        /// <summary>
        /// Batches sent but not yet answered or failed. It is null until the first full upload, and
        /// a new list is created at the start of each one.
        /// </summary>
        private List<AddressBookUploadRequest> m_StanzasWaitingForReplies;
        /// <summary>
        /// True from the start of a full upload until its completion event fires; while set,
        /// another full upload request returns at once.
        /// </summary>
        private bool m_UploadingAddressBook;
        /// <summary>
        /// Set only once the last batch is on the waiting list; until then a reply that empties the
        /// list does not end the upload.
        /// </summary>
        private bool m_FinishedSendingAllStanzas;
        /// <summary>
        /// Guards the waiting list, the hit counter and the finished flag: replies arrive on the
        /// network thread while the upload thread still adds batches.
        /// </summary>
        private readonly object m_RepliesLock = new object();

        /// <summary>
        /// Sum of GetHits over the batches answered in the current upload, passed to
        /// OnAddressBookUploadComplete.
        /// </summary>
        private int m_HitsCounter;
        /// <summary>
        /// Running count of entries handed to batches, passed to OnAddressBookUploadEntriesChanged
        /// after each batch.
        /// </summary>
        private int m_Entries;

        /// <summary>
        /// Each event starts with an empty delegate, so it can be raised without a null check.
        /// Upload events may be raised on the upload thread or on whichever thread reports a
        /// stanza's state.
        /// </summary>
        public event System.Action OnAddressBookUploadStart = delegate { };
        public event System.Action<int> OnAddressBookUploadComplete = delegate { };
        public event System.Action<int> OnAddressBookUploadEntriesChanged = delegate { };

        public AddressBookIntegration()
        {

        }

        /// <summary>
        /// Attach and hook up the address book integration.
        /// </summary>
        public void Setup(INetworkManager comm)
        {
            m_Comm = comm;
        }

        /// <summary>
        /// Shutdown the address book integration service.
        /// </summary>
        public void Teardown()
        {
        }

        /// <summary>
        /// Prepare the address book integration for background execution.
        /// </summary>
        public void PrepareForBackground()
        {
        }

        /// <summary>
        /// Authorize the address book integration with the incoming Fendelix credentials.
        /// </summary>
        public void Authorize(Credentials credentials)
        {
            // The opt-in counts only when the stored value is a bool and true; a missing or
            // differently typed setting starts no upload.
            if (FileSystemStorage.LoadSetting(FileSystemStorage.Setting.AddressBook_OptIn) is bool && (bool)FileSystemStorage.LoadSetting(FileSystemStorage.Setting.AddressBook_OptIn))
            {
                var lastUpdateTime = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.AddressBook_LastUpdateTime) as DateTime?;

                // A missing timestamp becomes tick zero, so the elapsed time is huge and the first
                // authorization after opting in uploads at once.
                DateTime time = lastUpdateTime == null ? new DateTime(0) : (DateTime)lastUpdateTime;

                // For example, a last upload 9.5 days ago gives 9.5 < 10 and nothing is sent;
                // after 10.0 days a full upload starts.
                if ((DateTime.Now.Subtract(time)).TotalDays >= ADDRESS_BOOK_UPDATE_INTERVAL_DAYS)
                {
                    SendFullAddressBookUploadRequest();
                }
            }
        }

        public void SendFullAddressBookUploadRequest()
        {
            // Only this flag prevents overlapping uploads; it is cleared only when the completion
            // event fires.
            if (m_UploadingAddressBook)
            {
                return;
            }

            // Counters and the finished flag are reset per upload, since the reply handlers read
            // them.
            m_UploadingAddressBook = true;
            m_HitsCounter = 0;
            m_Entries = 0;
            m_FinishedSendingAllStanzas = false;

            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.AddressBook_OptIn, true);
            // The time is stored when the upload starts, so an upload whose batches fail still
            // counts toward the ten-day interval.
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.AddressBook_LastUpdateTime, DateTime.Now);

            OnAddressBookUploadStart();

            Contacts contacts = new Contacts();
            // The batching and sending run on a new thread, not on the thread that raises
            // SearchCompleted.
            contacts.SearchCompleted += (sender, e) =>
            {
                (new Thread(() => UploadFullAddressBook(e))).Start();
            };
            
            // An empty filter with FilterKind.None returns all contacts; the string is only the
            // state object handed back with the results.
            contacts.SearchAsync(string.Empty, FilterKind.None, "Contacts Fetch");
        }

        private void UploadFullAddressBook(ContactsSearchEventArgs e)
        {
            m_StanzasWaitingForReplies = new List<AddressBookUploadRequest>();
            
            List<string> emails = new List<string>();
            List<string> phones = new List<string>();

            // The user's own email and phone, or null when not stored, go into every batch.
            var myemail = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Profile_Email) as string;
            var myphone = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.AddressBook_UserPhoneNumber) as string;

            foreach (var contact in e.Results)
            {
                foreach (var cEmail in contact.EmailAddresses)
                {
                    // Null and empty entries are skipped; duplicates across contacts are not
                    // removed here.
                    if (cEmail.EmailAddress != null && cEmail.EmailAddress.Length > 0)
                        emails.Add(cEmail.EmailAddress);
                }

                foreach (var cPhone in contact.PhoneNumbers)
                {
                    if (cPhone.PhoneNumber != null && cPhone.PhoneNumber.Length > 0)
                        phones.Add(cPhone.PhoneNumber);
                }

                // To optimize requests, we limit the number of addresses and phone numbers
                // to 500 combined total per request. Once we've hit this number, we close
                // the request and begin a new one.
                if (emails.Count + phones.Count >= 500)
                {
                    // The threshold is checked only after a whole contact, so a batch can exceed
                    // 500: with 498 entries collected, a contact holding three numbers closes a
                    // batch of 501.
                    CreateAndSendAddressBookUploadRequest(myemail, myphone, emails, phones);
                    
                    // Entries are counted only after their batch has been handed to the network
                    // manager.
                    m_Entries += emails.Count + phones.Count;
                    OnAddressBookUploadEntriesChanged(m_Entries);

                    // New lists replace the old ones, leaving the lists passed to the sent request
                    // untouched.
                    emails = new List<string>();
                    phones = new List<string>();
                }
            }

            // If we haven't hit the limit yet in the above loop, we need
            // to send a request.
            CreateAndSendAddressBookUploadRequest(myemail, myphone, emails, phones);

            // The final request is sent even when it holds no entries, for instance when the last
            // batch was just closed. This flag is set only after that request is on the waiting
            // list; a reply that came before it ends the upload here.
            lock (m_RepliesLock)
            {
                m_FinishedSendingAllStanzas = true;
                if (m_StanzasWaitingForReplies.Count == 0)
                {
                    // When every reply arrived before the flag was set, completion fires here;
                    // otherwise the handler of the last reply fires it.
                    OnAddressBookUploadComplete(m_HitsCounter);
                    m_UploadingAddressBook = false;
                }
            }
            // The final batch's count is added after the lock, so this progress event can follow
            // the completion event.
            m_Entries += emails.Count + phones.Count;
            OnAddressBookUploadEntriesChanged(m_Entries);
        }

        private void CreateAndSendAddressBookUploadRequest(string myemail, string myphone, IEnumerable<string> emails, IEnumerable<string> phones)
        {
            var iq = new AddressBookUploadRequest(myemail, myphone, emails, phones, false, false);
            iq.OnStateChanged += (stanza, args) =>
                {
                    // Ignores state changes that arrive while the waiting list is still null.
                    if (m_StanzasWaitingForReplies == null)
                        return;
                    var request = (AddressBookUploadRequest)stanza;

                    lock (m_RepliesLock)
                    {
                    bool fireUploadComplete = false;

                    switch (args.NewState)
                    {
                        case "Responded":
                            // The membership check makes a repeated state change for the same
                            // request a no-op, so its hits are added once.
                            if (m_StanzasWaitingForReplies.Contains(request))
                            {
                                m_StanzasWaitingForReplies.Remove(request);
                                m_HitsCounter += request.GetHits();
                                // Completion may fire only once all batches are sent; replies
                                // before that only shrink the list.
                                fireUploadComplete = m_FinishedSendingAllStanzas;
                            }

                            break;

                        // A failed batch leaves the list without adding hits, so the upload still
                        // completes and the total counts only answered batches.
                        case "Exception":
                            if (m_StanzasWaitingForReplies.Contains(request))
                            {
                                m_StanzasWaitingForReplies.Remove(request);
                                fireUploadComplete = m_FinishedSendingAllStanzas;
                            }

                            break;
                    }

                    // For example, with three batches, where two replies arrive before the last
                    // send and the third after it, the third handler sees the flag set and an
                    // empty list and fires completion.
                    if (fireUploadComplete && m_StanzasWaitingForReplies.Count == 0)
                    {
                        OnAddressBookUploadComplete(m_HitsCounter);
                        m_UploadingAddressBook = false;
                    }
                    }
                };

            // The request joins the waiting list before SendStanza, so a reply that comes back at
            // once still finds it.
            lock (m_RepliesLock)
                m_StanzasWaitingForReplies.Add(iq);

            m_Comm.SendStanza(iq);
        }

        public void SendEmptyAddressBookUploadRequest()
        {
            // Storing the opt-out stops Authorize from starting further uploads.
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.AddressBook_OptIn, false);

            string myemail = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Profile_Email) as string;
            string myphone = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.AddressBook_UserPhoneNumber) as string;

            // Sent with null entry lists and no state handler; it does not touch the full-upload
            // flag or counters.
            AddressBookUploadRequest request = new AddressBookUploadRequest(myemail, myphone, null, null, false, true);
            m_Comm.SendStanza(request);
        }

        /// <summary>
        /// Compares current contacts with the emails and phone numbers stored locally, stores the
        /// difference and sends only additions and removals in one update request.
        /// </summary>
        private void UpdateAddressBook(ContactsSearchEventArgs e)
        {
            // create data contexts for the local database
            var emailDataContext = FileSystemStorage.GetEmailsDataContext(false);
            var phoneDataContext = FileSystemStorage.GetPhoneNumbersDataContext(false);
            List<string> newEntriesEmails = new List<string>();
            List<string> newEntriesPhones = new List<string>();
            Dictionary<string, bool> seenEmails = new Dictionary<string, bool>();
            Dictionary<string, bool> seenPhoneNumbers = new Dictionary<string, bool>();

            var myemail = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Profile_Email) as string;
            var myphone = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.AddressBook_UserPhoneNumber) as string;

            foreach (var contact in e.Results)
            {
                foreach (var cEmail in contact.EmailAddresses)
                {
                    // if there are any emails that aren't valid, simply ignore them
                    if (FormatHelper.isValidEmail(cEmail.EmailAddress) && !seenEmails.ContainsKey(cEmail.EmailAddress))
                    {
                        SqlString dbEmail = new SqlString() { String = cEmail.EmailAddress };

                        // only submit new entries
                        if (!emailDataContext.EmailContains(dbEmail))
                        {
                            emailDataContext.AddEmail(dbEmail);
                            newEntriesEmails.Add(cEmail.EmailAddress);
                        }

                        seenEmails.Add(cEmail.EmailAddress, true);
                    }
                }

                foreach (var cPhone in contact.PhoneNumbers)
                {
                    // normalize the phone number
                    string formattedPhoneNumber = FormatHelper.FormatPhoneNumber (cPhone.PhoneNumber);
                    
                    // A null result from normalization means the number is skipped; the normalized
                    // form is what gets stored and compared, and it is what seenPhoneNumbers
                    // dedupes.
                    if(formattedPhoneNumber != null && !seenPhoneNumbers.ContainsKey(formattedPhoneNumber))
                    {
                        SqlString dbPhone = new SqlString() { String = formattedPhoneNumber };

                        if (!phoneDataContext.PhoneNumberContains(dbPhone))
                        {
                            phoneDataContext.AddPhoneNumber(dbPhone);
                            newEntriesPhones.Add(formattedPhoneNumber);
                        }
                        
                        seenPhoneNumbers.Add(formattedPhoneNumber, true);
                    }
                }
            }

            // scan for dropped entries (if someone deleted a contact)
            {
                List<string> removedEntriesEmails = new List<string>();
                List<string> removedEntriesPhones = new List<string>();

                List<SqlString> removedEmailsHelper = new List<SqlString>();
                List<SqlString> removedPhonesHelper = new List<SqlString>();

                // Any stored address not met among the current contacts counts as removed; for
                // example, stored {a, b} with contacts holding only a marks b removed.
                foreach (var email in emailDataContext.Emails.Cast<SqlString>().Select(s=>s))
                {
                    if (!seenEmails.ContainsKey(email.String))
                    {
                        removedEntriesEmails.Add(email.String);
                        // Removals are collected here and applied after the loop, so the table is
                        // not changed while it is being enumerated.
                        removedEmailsHelper.Add(email);
                    }
                }
                
                // bulk remove any emails that have been dropped
                foreach (var email in removedEmailsHelper)
                {
                    emailDataContext.RemoveEmail(email);
                }

                foreach (var number in phoneDataContext.PhoneNumbers.Cast<SqlString>().Select(s=>s))
                {
                    if(!seenPhoneNumbers.ContainsKey(number.String))
                    {
                        removedEntriesPhones.Add(number.String);
                        removedPhonesHelper.Add(number);
                    }
                }
                
                // bulk remove any phone numbers that have been dropped
                foreach (var number in removedPhonesHelper)
                {
                    phoneDataContext.RemovePhoneNumber(number);
                }

                // Local changes are saved before the request is sent, so a later diff will not
                // report these entries again even if this request fails.
                emailDataContext.SubmitChanges();
                phoneDataContext.SubmitChanges();

                AddressBookUpdateRequest request = new AddressBookUpdateRequest(myemail,
                                                                               myphone,
                                                                               newEntriesEmails,
                                                                               newEntriesPhones,
                                                                               removedEntriesEmails,
                                                                               removedEntriesPhones);
                request.OnStateChanged += (stanza, args) =>
                {
                    switch (args.NewState)
                    {
                        case "Responded":
                            // Only a successful reply moves the last update time; an exception
                            // leaves it unchanged.
                            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.AddressBook_LastUpdateTime, DateTime.Now);
                            break;

                        case "Exception":
                            break;
                    }
                };

                m_Comm.SendStanza(request);
            }

        }
    }
}
