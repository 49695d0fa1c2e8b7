/*
 * Keeps contacts and group members in a LINQ to SQL database and batches their writes. Added and
 * updated contacts queue inserts or member deletions under a static lock, then wake a background
 * worker. The worker submits once a ten-second due time has passed, and each new change pushes
 * that time forward. StartStorageThread must run before any change or ForceSave arrives, because
 * it creates the events that NotifyWorker and ForceSave signal. ForceSave skips the delay and can
 * block until a submit attempt ends. Attach wires a contact manager's added and updated events
 * into this path.
 */
using System;
using System.Linq;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Threading;

namespace Fendelix.Phone.Core.Datatypes
{
    public class ContactDataContext : DataContext
    {
        private Thread m_StorageWorker;
        /// <summary>
        /// Set by ForceSave and cleared by the worker, this makes the next wake submit at once
        /// whatever the due time.
        /// </summary>
        private bool m_ForceSave;
        /// <summary>
        /// NotifyWorker sets this to now plus ten seconds, so a steady stream of changes keeps
        /// postponing the save.
        /// </summary>
        private DateTime m_DueTime;
        /// <summary>
        /// Manual-reset gate that stays open while changes are pending; the worker closes it just
        /// before each submit.
        /// </summary>
        private ManualResetEvent m_StorageWorkerWait;
        /// <summary>
        /// Auto-reset event that cuts the worker's timed wait short so it rechecks the due time or
        /// the force flag.
        /// </summary>
        private AutoResetEvent m_StorageWorkerDelay;
        /// <summary>
        /// ForceSave resets this and SubmitChanges sets it in its finally block, so a blocking
        /// ForceSave returns after the next submit attempt, even a failed one.
        /// </summary>
        private ManualResetEvent m_ForceSaveWait = new ManualResetEvent(false);
        /// <summary>
        /// Static, so every instance of the context shares this one lock.
        /// </summary>
        private static object _contactLock = new object();
        public Table<Contact> Contacts;
        public Table<GroupMember> StorageMembers;
        private static Func<ContactDataContext, string, IQueryable<GroupMember>> MembersFromGroup;

        public ContactDataContext(string connectionString)
            : base(connectionString)
        {
        }
        private void StorageWorkerThread()
        {
            // The loop never ends normally: an exception, such as the abort sent by
            // StartStorageThread, ends it, and the finally block then submits once more.
            try
            {
                while (true)
                {
                    m_StorageWorkerWait.WaitOne();
                    if (!m_ForceSave)
                    {
                        // Example: a change at 12:00:00 sets the due time to 12:00:10, so ms is
                        // about 10000 and the worker waits. A change at 12:00:04 wakes it early
                        // and moves the due time to 12:00:14, so the wait starts over. Once ms is
                        // 100 or less, negative included, the worker falls through and submits.
                        TimeSpan delta = m_DueTime - DateTime.Now;
                        int ms = (int)delta.TotalMilliseconds;
                        if (ms > 100)
                        {
                            m_StorageWorkerDelay.WaitOne(ms);
                            continue;
                        }
                    }
                    else
                    {
                        m_ForceSave = false;
                    }
                    // Closing the gate before the submit means that any change arriving after this
                    // point opens it again and gets its own pass.
                    m_StorageWorkerWait.Reset();
                    SubmitChanges();
                }
            }
            catch
            {
            }
            finally
            {
                //this is when the app is closing, submit one last time
                SubmitChanges();
            }
        }

        public void StartStorageThread()
        {
            // Aborting a live worker sends it to its finally block, which makes a last submit.
            if (this.m_StorageWorker != null)
            {
                if (this.m_StorageWorker.IsAlive)
                {
                    this.m_StorageWorker.Abort();
                }

            }
            m_StorageWorkerWait = new ManualResetEvent(false);
            m_StorageWorkerDelay = new AutoResetEvent(false);
            m_StorageWorker = new Thread(new ThreadStart(this.StorageWorkerThread));
            m_StorageWorker.Name = "Contact Storage Worker";

            m_StorageWorker.Start();
        }
        /// <summary>
        /// Lets callers hold the same lock that the table access here uses.
        /// </summary>
        public static object GetContactLock()
        {
            return _contactLock;
        }
        public void AddContact(Contact c)
        {
            lock (_contactLock)
            {
                // When the table already has the contact, a repeat add only reschedules the save.
                if (!Contacts.Contains(c))
                {
                    Contacts.InsertOnSubmit(c);
                }
                NotifyWorker();
            }
        }

        /// <summary>
        /// For an existing group, this queues deletion of all its stored members. Any other
        /// contact, or one not in the table, only reschedules the save.
        /// </summary>
        private void UpdateContactAndReaddMembers(Contact c)
        {
            lock (_contactLock)
            {
                if (Contacts.Contains(c))
                {
                    if (c.IsGroup)
                    {
                        //If the contact is a group we should be aggressive and delete all
                        //members to be replaced when we do the next
                        //set-member push
                        var members = GetMembersFromGroup(c.Identifier).ToList();
                        StorageMembers.DeleteAllOnSubmit(members);
                    }


                }
                NotifyWorker();
            }
        }

        public void Attach(IContactManager cm)
        {
            cm.OnContactAdded += c =>
            {
                AddContact(c);
            };

            cm.OnContactUpdated += c =>
            {
                UpdateContactAndReaddMembers(c);
            };

        }

        /// <summary>
        /// Submits past conflicts under the lock. On a ChangeConflictException it resolves each
        /// conflict with the database values, then retries once. Any other exception, or a failed
        /// retry, is swallowed.
        /// </summary>
        public void SubmitChanges()
        {
            lock (_contactLock)
            {
                try
                {
                    
                    base.SubmitChanges(ConflictMode.ContinueOnConflict);
                }
                catch (ChangeConflictException e)
                {
                    foreach (ObjectChangeConflict conflict in ChangeConflicts)
                    {
                        conflict.Resolve(RefreshMode.OverwriteCurrentValues);
                    }

                    try
                    {
                        base.SubmitChanges(ConflictMode.ContinueOnConflict);
                    }
                    catch (Exception ee)
                    {
                    }
                }
                catch (Exception e)
                {
                }
                finally
                {
                    m_ForceSaveWait.Set();
                }
            }
        }

        private IQueryable<GroupMember> GetMembersFromGroup(String identifier)
        {
            return MembersFromGroup(this, identifier);
        }

        /// <summary>
        /// The completion event is reset before the worker is woken, so a signal left over from an
        /// earlier submit can't release a blocking caller early.
        /// </summary>
        public void ForceSave(bool block)
        {
            m_ForceSave = true;
            m_ForceSaveWait.Reset();
            m_StorageWorkerWait.Set();
            m_StorageWorkerDelay.Set();
            if (block)
            {
                m_ForceSaveWait.WaitOne();
            }
        }

        private void NotifyWorker()
        {
            // Runs under the lock held by AddContact and UpdateContactAndReaddMembers.
            m_DueTime = DateTime.Now + TimeSpan.FromSeconds(10);
            m_StorageWorkerWait.Set();
            m_StorageWorkerDelay.Set();
        }

    }
}
