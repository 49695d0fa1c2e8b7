/*
 * Keeps contacts in an in-memory list that is saved as a binary file through the file system
 * abstraction. Loading replaces the list with the file's contents, saving writes the whole list as
 * field 1, and deleting removes the file. Adds and removes run under the base storage lock and
 * call NotifyDirty. Attach does the same for a contact manager's added and updated events.
 */
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using Fendelix.Phone.Core.Datatypes;
using System.IO;

namespace Fendelix.Phone.Core.Storage
{
    public class ContactStorageContext : StorageContext
    {
        private const string FILEPATH = "contacts.bf2";

        /// <summary>
        /// Loading and ClearAll replace this list rather than clear it, so a list taken earlier
        /// from Items keeps the old contents.
        /// </summary>
        private List<Contact> m_List;
        public List<Contact> Items
        {
            get { return m_List; }
        }

        public ContactStorageContext(IFileSystem fileSystem)
            : base(fileSystem)
        {
            m_List = new List<Contact>();
        }

        protected override void LoadOverride()
        {
            FileSystem.ReadFromFile(FILEPATH, (Stream stream) =>
            {
                BinaryFormatReader reader = new BinaryFormatReader(stream);

                // Field number 1 must match the number written in SubmitChangesOverride.
                List<Contact> results = reader.GetFieldList<Contact>(1, ContactBinaryFormat.ReadFrom);

                m_List = results;
            });
        }

        protected override void SubmitChangesOverride()
        {
            FileSystem.WriteToFile(FILEPATH, (Stream stream) =>
            {
                BinaryFormatWriter writer = new BinaryFormatWriter(stream);

                writer.WriteFieldList<Contact>(1, Items, ContactBinaryFormat.WriteTo);

            });
        }
        protected override void DeleteOverride()
        {
            FileSystem.DeleteFile(FILEPATH);
        }

        public void Attach(IContactManager cm)
        {
            cm.OnContactAdded+=c =>
            {
                Add(c);
            };
            
            // An update changes no entry in the list; it only calls NotifyDirty.
            cm.OnContactUpdated+=c =>
            {
                NotifyDirty();
            };
            
        }

        private void Add(Contact value)
        {
            lock (m_StorageLock)
            {
                // No duplicate check is made, so adding the same contact twice stores it twice.
                m_List.Add(value);
                NotifyDirty();
            }
        }
        public void Remove(Contact value)
        {
            lock (m_StorageLock)
            {
                // Removes only the first equal entry and does nothing if there is none, though
                // NotifyDirty is still called.
                m_List.Remove(value);
                NotifyDirty();
            }
        }
        public void AddAll(IEnumerable<Contact> contacts)
        {
            lock (m_StorageLock)
            {
                m_List.AddRange(contacts);
                NotifyDirty();
            }

        }
        public void ClearAll()
        {
            // Runs without the storage lock and without calling NotifyDirty.
            m_List = new List<Contact>();
        }
    }
}
