// Stand-in for the phone's Microsoft.Phone.UserData address book (Windows Phone 7.1): Contacts,
// its SearchAsync / SearchCompleted, FilterKind, ContactsSearchEventArgs and the Contact's
// e-mail addresses and phone numbers.
//
// The address book is the phone's, not the app's, so it lives beside the app's store rather than
// in it (the core's ClearAll empties the whole store). Knob: Contacts.AddressBookFile, the file's
// path on this machine; by default the environment variable FENDELIX_ADDRESSBOOK, or else
// "<IsolatedStorageFile.RootFolder>.addressbook.txt" (read at search time). No file means an
// empty address book.
// Format: UTF-8 text, one contact per line: "email1;email2|phone1;phone2". Either side may be
// empty ("|555 0100", "a@b.example"); spaces around items are trimmed; empty lines and lines
// starting with '#' are skipped.
//
// As on the phone, SearchAsync returns at once and SearchCompleted is raised later, here on a
// thread-pool thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;

namespace Microsoft.Phone.UserData
{
    public enum FilterKind
    {
        None = 0
    }

    public sealed class ContactEmailAddress
    {
        internal ContactEmailAddress(string emailAddress)
        {
            EmailAddress = emailAddress;
        }

        public string EmailAddress { get; private set; }
    }

    public sealed class ContactPhoneNumber
    {
        internal ContactPhoneNumber(string phoneNumber)
        {
            PhoneNumber = phoneNumber;
        }

        public string PhoneNumber { get; private set; }
    }

    public sealed class Contact
    {
        internal Contact(IEnumerable<ContactEmailAddress> emailAddresses, IEnumerable<ContactPhoneNumber> phoneNumbers)
        {
            EmailAddresses = emailAddresses.ToList();
            PhoneNumbers = phoneNumbers.ToList();
        }

        public IEnumerable<ContactEmailAddress> EmailAddresses { get; private set; }

        public IEnumerable<ContactPhoneNumber> PhoneNumbers { get; private set; }
    }

    public sealed class ContactsSearchEventArgs : EventArgs
    {
        internal ContactsSearchEventArgs(IEnumerable<Contact> results)
        {
            Results = results;
        }

        public IEnumerable<Contact> Results { get; private set; }
    }

    public sealed class Contacts
    {
        private static string s_AddressBookFile;

        /// <summary>The address book file on this machine (a test/run setting; see the file header).</summary>
        public static string AddressBookFile
        {
            get
            {
                if (s_AddressBookFile != null)
                {
                    return s_AddressBookFile;
                }
                string file = Environment.GetEnvironmentVariable("FENDELIX_ADDRESSBOOK");
                return string.IsNullOrEmpty(file) ? IsolatedStorageFile.RootFolder.TrimEnd('/', '\\') + ".addressbook.txt" : file;
            }
            set
            {
                s_AddressBookFile = value;
            }
        }

        public event EventHandler<ContactsSearchEventArgs> SearchCompleted;

        /// <summary>With FilterKind.None every contact is a result; state is the caller's own.</summary>
        public void SearchAsync(string filter, FilterKind filterKind, object state)
        {
            string file = AddressBookFile;
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<Contact> results = Read(file);
                EventHandler<ContactsSearchEventArgs> handler = SearchCompleted;
                if (handler != null)
                {
                    handler(this, new ContactsSearchEventArgs(results));
                }
            });
        }

        private static List<Contact> Read(string file)
        {
            var contacts = new List<Contact>();
            if (!File.Exists(file))
            {
                return contacts;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                string text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#"))
                {
                    continue;
                }
                int bar = text.IndexOf('|');
                string emails = bar < 0 ? text : text.Substring(0, bar);
                string phones = bar < 0 ? "" : text.Substring(bar + 1);
                contacts.Add(new Contact(Items(emails).Select(e => new ContactEmailAddress(e)), Items(phones).Select(p => new ContactPhoneNumber(p))));
            }
            return contacts;
        }

        private static IEnumerable<string> Items(string list)
        {
            return list.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0);
        }
    }
}
