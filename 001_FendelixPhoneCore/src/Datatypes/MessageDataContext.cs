/*
 * Keeps chat messages, their attachments and conversations in a LINQ to SQL database, saving in
 * the background instead of on every change. New messages wait in an in-memory list until a
 * storage thread submits them. NotifyWorker schedules that save about ten seconds after the latest
 * change, and ForceSave asks for it at once, optionally waiting until it finishes.
 * Conversation-manager events hooked up by Attach feed AddMessage, RemoveMessage and the
 * conversation table. Mutating methods share one lock, which callers can also take through
 * GetMessageLock. StartStorageThread must run before NotifyWorker or ForceSave, because they set
 * events that it creates.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using System.Threading;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;

namespace Fendelix.Phone.Core.Datatypes
{
    public class MessageDataContext : DataContext
    {
        public MessageDataContext(string connectionString) : base(connectionString)
        {
            m_TemporaryMessages = new List<Message>();
        }

        private Thread m_StorageWorker;

        /// <summary>
        /// Set by ForceSave and cleared by the worker when it acts on it; while set, the worker
        /// skips the due-time wait.
        /// </summary>
        private bool m_ForceSave = false;
        /// <summary>
        /// Time at which the scheduled save falls due; the worker keeps sleeping while more than
        /// 100 ms of it remain.
        /// </summary>
        private DateTime m_DueTime;

        /// <summary>
        /// Reset by ForceSave and set at the end of every SubmitChanges, so a blocking ForceSave
        /// returns once a submit has finished.
        /// </summary>
        private ManualResetEvent m_ForceSaveWait = new ManualResetEvent(false);
        /// <summary>
        /// Manual-reset gate: while it is unset the worker sleeps, and once set it stays set across
        /// loop turns until the worker resets it just before submitting.
        /// </summary>
        private ManualResetEvent m_StorageWorkerWait;
        /// <summary>
        /// Wakes the worker early from its due-time wait so it can recompute the remaining time or
        /// act on a forced save.
        /// </summary>
        private AutoResetEvent m_StorageWorkerDelay;

        /// <summary>
        /// Messages added but not yet submitted; SubmitChanges queues them as inserts and clears
        /// the list only after a successful submit.
        /// </summary>
        private List<Message> m_TemporaryMessages;

        public Table<Message> SavedMessages;

        public Table<MessageAttachment> Attachments;

        public Table<Conversation> Conversations;

        private Credentials m_Credentials;

        public void StartStorageThread()
        {
            // A second call keeps the running worker and its events, as StorageContext does.
            if (m_StorageWorker != null && m_StorageWorker.IsAlive)
            {
                return;
            }

            m_StorageWorkerWait = new ManualResetEvent(false);
            m_StorageWorkerDelay = new AutoResetEvent(false);
            m_StorageWorker = new Thread(new ThreadStart(StorageWorkerThread));
            m_StorageWorker.Name = "Messages Storage Worker";

            m_StorageWorker.Start();
        }

        private void StorageWorkerThread()
        {
            // Any exception ends the loop, and the finally block still submits once more before
            // the thread exits.
            try
            {
                while (true)
                {
                    m_StorageWorkerWait.WaitOne();

                    if (!m_ForceSave)
                    {
                        // Example: NotifyWorker at 0 s sets the due time to 10 s. A second call at
                        // 4 s moves it to 14 s and wakes the delay wait, which then sleeps about
                        // 10000 ms again, so the save happens 10 s after the last change.
                        TimeSpan timeSpan = m_DueTime - DateTime.Now;
                        int remaining = (int)timeSpan.TotalMilliseconds;

                        // Within 100 ms of the due time, or already past it, the save goes ahead
                        // instead of sleeping again.
                        if (remaining > 100)
                        {
                            m_StorageWorkerDelay.WaitOne(remaining);
                            continue;
                        }
                    }
                    else
                    {
                        m_ForceSave = false;
                    }

                    // Reset before submitting rather than after, so a notification that arrives
                    // during the submit sets the gate again and causes another pass.
                    m_StorageWorkerWait.Reset();
                    SubmitChanges();
                }
            }
            catch
            {

            }
            finally
            {
                SubmitChanges();
            }
        }

        /// <summary>
        /// Both events are set so the worker leaves either wait at once; with block true the caller
        /// waits until a SubmitChanges completes.
        /// </summary>
        public void ForceSave(bool block)
        {
            m_ForceSave = true;
            // Reset before waking the worker so the signal left by an earlier submit cannot
            // release this caller.
            m_ForceSaveWait.Reset();

            m_StorageWorkerWait.Set();
            m_StorageWorkerDelay.Set();

            if (block)
            {
                m_ForceSaveWait.WaitOne();
            }
        }

        public void NotifyWorker()
        {
            // Each call pushes the due time 10 seconds out, so a burst of changes is saved in one
            // submit.
            m_DueTime = DateTime.Now + TimeSpan.FromSeconds(10);
            m_StorageWorkerWait.Set();
            m_StorageWorkerDelay.Set();
        }

        private object _messageLock = new object();

        public object GetMessageLock()
        {
            return _messageLock;
        }

        public IEnumerable<Message> Messages
        {
            get
            {
                // Union drops items that compare equal, so a message that is both saved and still
                // pending appears once; the saved side is read from the database on each
                // enumeration.
                return SavedMessages.AsEnumerable().Union(m_TemporaryMessages);
            }
        }

        public void Attach(IConversationManager cm)
        {
            cm.OnMessageReceived += OnMessageReceived;
            cm.OnMessageSent += OnMessageSent;
            cm.OnConversationRemoved += OnConversationRemoved;
            cm.OnConversationChanged += OnConversationChanged;
            cm.OnConversationAdded += OnConversationAdded;
            cm.OnConversationShowStatusChanged += OnConversationChanged;
        }

        public void Authorize(Credentials cred)
        {
            m_Credentials = cred;
        }

        public void AddMessage(Message message)
        {
            lock (_messageLock)
            {
                // Keeps only attachments marked as part of the message list; the index advances
                // only when nothing was removed, because RemoveAt shifts the next item into slot
                // i.
                for (int i = 0; i < message.Attachments.Count; )
                {
                    if (!message.Attachments.ElementAt(i).IsPartOfMessageList)
                        message.Attachments.RemoveAt(i);
                    else
                        i++;
                }

                // A message that is already saved or pending is not queued twice, but the save is
                // still scheduled.
                if (!Messages.Contains(message))
                {
                    m_TemporaryMessages.Add(message);
                }

                NotifyWorker();
            }
        }

        /// <summary>
        /// Removes each message with its submit deferred, then submits once for the whole batch.
        /// </summary>
        public void RemoveMessages(List<Message> messages)
        {
            lock (_messageLock)
            {
                foreach (Message m in messages)
                {
                    RemoveMessage(m, true);
                }

                SubmitChanges();
            }
        }

        /// <summary>
        /// A message found in neither the table nor the pending list is ignored, and its
        /// attachments are left alone.
        /// </summary>
        private void RemoveMessage(Message message, bool batch)
        {
            lock (_messageLock)
            {
                if (SavedMessages.Contains(message))
                {
                    SavedMessages.DeleteOnSubmit(message);
                }
                else if (m_TemporaryMessages.Contains(message))
                {
                    m_TemporaryMessages.Remove(message);
                }
                else
                {
                    return;
                }

                // Attachments are keyed by the message Uid, so they are kept while another saved
                // or pending message with the same Uid but a different StorageId still exists.
                bool removeAttachments = true;

                foreach (Message m in SavedMessages.Cast<Message>().Where(msg => (msg.Uid.Equals(message.Uid) && !msg.StorageId.Equals(message.StorageId))))
                {
                    removeAttachments = false;
                    break;
                }

                foreach (Message m in m_TemporaryMessages.Where(msg => (msg.Uid.Equals(message.Uid) && !msg.StorageId.Equals(message.StorageId))))
                {
                    removeAttachments = false;
                    break;
                }

                if (removeAttachments)
                {
                    Attachments.DeleteAllOnSubmit<MessageAttachment>(Attachments.Cast<MessageAttachment>().Where(ma => ma.MessageId.Equals(message.Uid)));
                }

                if (!batch)
                {
                    SubmitChanges();
                }
            }
        }

        private void OnConversationRemoved(Conversation convo)
        {
            // remove all messages of said conversation
            lock (_messageLock)
            {
                // Submitting first turns pending messages into saved rows, so the table query
                // below finds them; the second loop picks up any that are still pending.
                SubmitChanges();

                // Collected before removal because RemoveMessage changes m_TemporaryMessages,
                // which cannot be modified while it is being enumerated.
                List<Message> messagesToRemove = new List<Message>();

                foreach (Message m in SavedMessages.Cast<Message>().Where(message => message.BinId.Equals(convo.Identifier)))
                {
                    messagesToRemove.Add(m);
                }

                foreach (Message m in m_TemporaryMessages.Where(message => message.BinId.Equals(convo.Identifier)))
                {
                    messagesToRemove.Add(m);
                }

                foreach (Message m in messagesToRemove)
                {
                    RemoveMessage(m, true);
                }

                if (Conversations.Contains(convo))
                {
                    Conversations.DeleteOnSubmit(convo);
                }

                SubmitChanges();
            }
        }

        private void OnMessageReceived(string qosid, Conversation convo, Message m, bool senderBlocked)
        {
            AddMessage(m);
        }

        private void OnMessageSent(Conversation convo, Message m)
        {
            AddMessage(m);
        }

        /// <summary>
        /// Only schedules a save; no fields are written here.
        /// </summary>
        private void OnConversationChanged(Conversation convo)
        {
            lock (_messageLock)
            {
                NotifyWorker();
            }
        }

        public void AddConversations(IEnumerable<Conversation> convos)
        {
            lock (_messageLock)
            {
                foreach (Conversation c in convos)
                {
                    if (!Conversations.Contains(c))
                        Conversations.InsertOnSubmit(c);
                }

                NotifyWorker();
            }
        }

        private void OnConversationAdded(Conversation convo, bool fromStorage)
        {
			lock (_messageLock)
            {
                // Conversations that come from storage are not inserted again.
                if (!fromStorage)
                {
                    if (!Conversations.Contains(convo))
                        Conversations.InsertOnSubmit(convo);

                    NotifyWorker();
                }
            }
        }

        /// <summary>
        /// Queues the pending messages as inserts and submits with ContinueOnConflict, so every
        /// change is attempted and the conflicts are collected. On a ChangeConflictException each
        /// conflict is resolved with KeepChanges, so local values win, and the submit is retried
        /// once. Any other failure leaves the pending list intact for the next attempt.
        /// </summary>
        private void SubmitChanges()
        {
            lock (_messageLock)
            {
                try
                {
                    foreach (Message m in m_TemporaryMessages)
                    {
                        SavedMessages.InsertOnSubmit(m);
                    }

                    SubmitChanges(ConflictMode.ContinueOnConflict);
                    m_TemporaryMessages.Clear();
                }
                catch (Exception ex)
                {
                    if (ex is ChangeConflictException)
                    {
                        foreach (ObjectChangeConflict change in ChangeConflicts)
                        {
                            change.Resolve(RefreshMode.KeepChanges);
                        }

                        try
                        {
                            SubmitChanges(ConflictMode.ContinueOnConflict);
                            m_TemporaryMessages.Clear();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                finally
                {
                    // Set whether or not the submit succeeded, which releases any ForceSave caller
                    // that is blocking.
                    m_ForceSaveWait.Set();
                }
            }
        }

        /// <summary>
        /// Compiled once and shared by all instances; it returns the saved messages of one
        /// conversation ordered by AddedTimestamp.
        /// </summary>
        private static Func<MessageDataContext, string, IOrderedQueryable<Message>> MessagesFromConvo =
            CompiledQuery.Compile((MessageDataContext dataContext, string binid) =>
                from msg in dataContext.SavedMessages.Cast<Message>().Where(msg => msg.BinId.Equals(binid))
                orderby msg.AddedTimestamp
                select msg
            );

        public IOrderedQueryable<Message> GetMessagesFromConvo(string binid)
        {
            // The pending list is unfiltered, so the union is filtered by binid again and
            // reordered, because Union does not keep the compiled query's order.
            return MessagesFromConvo(this, binid).Union(m_TemporaryMessages).Where(msg => msg.BinId.Equals(binid)).OrderBy(msg => msg.AddedTimestamp);
        }

        private static Func<MessageDataContext, string, string, IQueryable<Message>> MessageInConvo =
            CompiledQuery.Compile((MessageDataContext dataContext, string uid, string binid) =>
                from msg in dataContext.SavedMessages.Cast<Message>().Where(msg => msg.Uid.Equals(uid) && msg.BinId.Equals(binid))
                select msg
            );


        /// <summary>
        /// True when the message's conversation matches the authorized user's Jid identifier;
        /// otherwise true only when no saved or pending message has the same Uid and BinId.
        /// </summary>
        public bool ShouldAddMessage(Message message)
        {
            lock (_messageLock)
            {
                if (m_Credentials != null && m_Credentials.Jid.Identifier.Equals(message.BinId))
                    return true;

                return MessageInConvo(this, message.Uid, message.BinId).Union(m_TemporaryMessages).Where(msg => msg.Uid.Equals(message.Uid) && msg.BinId.Equals(message.BinId)).AsEnumerable().Count() == 0;
            }
        }
    }
}
