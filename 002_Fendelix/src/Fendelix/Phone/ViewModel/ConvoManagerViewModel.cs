/*
 * Keeps the conversation screen's list in step with the conversation manager. The list is an
 * observable collection of per-conversation view models, shown through a sorted view. View models
 * are cached by identifier in one table, and a second dictionary records which identifiers are
 * currently in the visible list. While updates are delayed, add and remove events are queued and
 * later replayed on the UI dispatcher by FlushDelayedUpdates. The constructor also resends any
 * pictures left in the upload folders and passes a callback that deletes each file after its send.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Data;
using System.IO;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.Core.Helpers;
using GalaSoft.MvvmLight.Threading;
namespace Fendelix.Phone.ViewModel
{
    public class ConvoManagerViewModel : ViewModelExtensions
    {
        /// <summary>
        /// Relative root where pictures are written before sending. Each app id gets its own
        /// subfolder, and a file stays there until the send callback deletes it.
        /// </summary>
        private const string UPLOAD_DIRECTORY = "toupload\\";


        /// <summary>
        /// View model cache keyed by conversation identifier. It also holds conversations that are
        /// hidden, so it can contain more entries than m_ConvoList.
        /// </summary>
        private Dictionary<string, ConvoViewModel> m_CVMTable;
        private CollectionViewSource m_ConvoListView;
        private ObservableCollection<ConvoViewModel> m_ConvoList;
        /// <summary>
        /// Only the keys matter: they mark which identifiers are in m_ConvoList, so membership
        /// checks need not scan the collection. The values are placeholder objects.
        /// </summary>
        private Dictionary<string, Object> m_ConvoListIndex;
        private IContactManager m_ContactManager;
        private IConversationManager m_ConversationManager;
        private ContactsManagerViewModel m_ContactsManagerViewModel;
        private DispatcherTimer m_TimestampUpdater;

        /// <summary>
        /// While true, OnConversationAdded and OnConversationRemoved queue their conversation in
        /// the two lists below instead of touching the UI collection.
        /// </summary>
        private bool m_DelayUpdates;
        private List<Conversation> m_DelayedAdds = new List<Conversation>();
        private List<Conversation> m_DelayedRemoves = new List<Conversation>();

        /// <summary>
        /// Emptiness flag, seeded from a stored setting so the screen can show its empty state
        /// before the list is built. UpdateConversationEmpty rewrites it.
        /// </summary>
        private bool m_IsEmpty;

        private IFileSystem m_FileSystem;

        public ConvoManagerViewModel(IContactManager contactManager,
                                     IConversationManager conversationManager,
                                     ContactsManagerViewModel contactsManagerViewModel)
        {
            m_DelayUpdates = !ViewModelLocator.IsLoaded;

            // Replays queued events when the locator reports it has loaded, but only if at least
            // one add was queued. A queue holding only removes waits for OnRosterUpdated.
            Action loaded = () =>
                {
                    if (m_DelayedAdds.Count != 0)
                    {
                        this.FlushDelayedUpdates();
                    }
                };
            ViewModelLocator.OnLoaded += loaded;

            // The `as` cast yields null for a missing or non-bool setting. In that case the flag
            // falls back to whether the manager has any conversations right now.
            bool? isEmptyStored = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.ConvoScreen_IsEmpty) as bool?;
            if (isEmptyStored.HasValue)
            {
                m_IsEmpty = isEmptyStored.Value;
            }
            else
            {
                m_IsEmpty = conversationManager.Conversations.Count == 0;
            }

            // From here on, updates are delayed whatever the locator state, so adds and removes
            // raised before the first flush are queued.
            m_DelayUpdates = true;

            m_ContactManager = contactManager;
            m_ConversationManager = conversationManager;

            m_ContactsManagerViewModel = contactsManagerViewModel;

            m_CVMTable = new Dictionary<string, ConvoViewModel>();

            m_ConvoList = new ObservableCollection<ConvoViewModel>();
            m_ConvoListIndex = new Dictionary<string, Object>();

            m_ContactManager.OnContactsUpdated += new Action(OnRosterUpdated);

            m_ConvoListView = new CollectionViewSource();
            // Sorts newest SortingTimestamp first. OnConversationChanged refreshes the view when a
            // view model's SortingTimestamp changes.
            m_ConvoListView.SortDescriptions.Add(new SortDescription("SortingTimestamp", ListSortDirection.Descending));
            m_ConvoListView.Source = m_ConvoList;

            Dictionary<String, Conversation> convos = m_ConversationManager.Conversations;
            // Enumerates under the manager dictionary's lock. Every conversation gets a cached
            // view model, but only those with ShowConversation set enter the visible list and the
            // index.
            lock (convos)
            {
                foreach (Conversation convo in convos.Values)
                {
                    ConvoViewModel vm = new ConvoViewModel(convo, m_ContactManager.GetContact(convo.Identifier), m_ContactsManagerViewModel);
                    m_CVMTable.Add(convo.Identifier, vm);
                    vm.PropertyChanged += new PropertyChangedEventHandler(OnConversationChanged);
                    if (convo.ShowConversation)
                    {
                        m_ConvoList.Add(m_CVMTable[convo.Identifier]);
                        m_ConvoListIndex.Add(convo.Identifier, new Object());
                    }
                }
            }

            // Handlers are attached after the initial fill. With m_DelayUpdates set, adds and
            // removes that arrive from now on are queued.
            m_ConversationManager.OnConversationAdded += new Action<Conversation,bool>(OnConversationAdded);
            m_ConversationManager.OnConversationRemoved += new Action<Conversation>(OnConversationRemoved);
            m_ConversationManager.OnConversationShowStatusChanged += new Action<Conversation>(OnConversationShowStatusChanged);

            // Once a minute, calls UpdateLastMessageTime on each visible view model while holding
            // the list lock.
            m_TimestampUpdater = new DispatcherTimer();
            m_TimestampUpdater.Interval = TimeSpan.FromMinutes(1);
            m_TimestampUpdater.Tick += (sender, ev) =>
            {
                lock (m_ConvoList)
                {
                    foreach (ConvoViewModel vm in m_ConvoList)
                    {
                        vm.UpdateLastMessageTime();
                    }
                }
            };
            m_TimestampUpdater.Start();

            m_FileSystem = new Platform.Wp7FileSystem();
            // Two passes: i == 0 selects the camera folder, i == 1 the gallery folder. The folder
            // is created if missing, then every file left in it is read back and sent again.
            for (int i = 0; i < 2; i++)
            {
                string appid = i == 0 ? "com.fendelix.ext.camera" : "com.fendelix.ext.gallery";
                if (!m_FileSystem.DirectoryExists(UPLOAD_DIRECTORY + appid + "\\"))
                {
                    m_FileSystem.CreateAllSubdirectoriesForFile(UPLOAD_DIRECTORY + appid + "\\");
                }
                string[] files = m_FileSystem.ListDirectoryContents(UPLOAD_DIRECTORY + appid);
                if (files != null && files.Count() > 0)
                {
                    var data = new byte[1024];
                    // One callback is built for the first file and passed for every later file in
                    // the same folder. It shares the 1024-byte buffer declared above.
                    Action<Stream> callback = null;
                    string fileName;
                    foreach (string file in files)
                    {
                        fileName = file;
                        var fs = m_FileSystem;
                        var path = string.Format("{0}\\{1}", UPLOAD_DIRECTORY + appid, fileName);
                        
                        if (callback == null)
                        {
                            // Copies the stream into memory in chunks and keeps reading while a
                            // read fills the whole buffer. A 2500-byte file, for example, reads
                            // 1024, 1024, then 452, and stops after the short read. The bytes are
                            // then sent with fileName as the content id.
                            callback = (stream) =>
                            {
                                var ms = new MemoryStream();
                                int length;
                                do
                                {
                                    length = stream.Read(data, 0, data.Length);
                                    if (length > 0)
                                        ms.Write(data, 0, length);
                                } while (length >= data.Length);
                                this.SendPictureContentForMessage(appid, ms.ToArray(), fileName);
                            };
                        }
                        fs.ReadFromFile(path, callback);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new list on each get, sorted newest SortingTimestamp first. Changing the
        /// returned list does not affect the live collection.
        /// </summary>
        public List<ConvoViewModel> OpenConversations
        {
            get
            {
                return m_ConvoList.OrderByDescending(c => c.SortingTimestamp).ToList();
            }
        }

        public string ConvoListEmptyText
        {
            get
            {
                return "You have no open conversations";
            }
        }

        /// <summary>
        /// Returns the cached flag, which may come from storage before the list has been built.
        /// </summary>
        public bool ConvoListEmpty
        {
            get
            {
                return m_IsEmpty;
            }
        }

        public bool NotConvoListEmpty
        {
            get
            {
                return !this.ConvoListEmpty;
            }
        }

        /// <summary>
        /// Sends through the conversation manager with a callback that deletes the copy at
        /// UPLOAD_DIRECTORY\appid\contentid. If that callback never runs, the file remains and the
        /// constructor resends it on the next start.
        /// </summary>
        private void SendPictureContentForMessage(string appid, byte[] jpeg, string contentid)
        {
            this.m_ConversationManager.SendPictureMessageContent(appid, jpeg, contentid, () =>
                {
                    m_FileSystem.DeleteFile(string.Format("{0}\\{1}", UPLOAD_DIRECTORY + appid, contentid));
                });
        }

        /// <summary>
        /// Starts writing the picture to its upload folder before sending it, so a send that does
        /// not complete leaves a file for the constructor's resend pass.
        /// </summary>
        public void SendPictureForMessage(string appid, byte[] jpeg, string contentid)
        {
            m_FileSystem.WriteToFile(string.Format("{0}\\{1}", UPLOAD_DIRECTORY + appid, contentid), (stream) =>
                {
                    stream.Write(jpeg, 0, jpeg.Length);
                });
            this.SendPictureContentForMessage(appid, jpeg, contentid);
        }

        public void OnRosterUpdated()
        {
            this.FlushDelayedUpdates();
        }

        /// <summary>
        /// Reads the flag before clearing it under the list lock, so only the first call after
        /// construction schedules a replay; later calls do nothing. On the UI dispatcher, all
        /// queued adds run before all queued removes, each through the normal handler, which now
        /// sees m_DelayUpdates false. Each pass is timed.
        /// </summary>
        public void FlushDelayedUpdates()
        {
            bool update = m_DelayUpdates;
            lock (m_ConvoList)
            {
                m_DelayUpdates = false;
            }
            if (update)
            {
                DispatcherHelper.UIDispatcher.BeginInvoke(() =>
                    {
                        var idc1 = Timing.BeginMeasure("Delayed Conversation Adds");
                        foreach (var convo in this.m_DelayedAdds)
                        {
                            OnConversationAdded(convo, false);
                        }
                        Timing.EndMeasure(idc1);
                        
                        var idc2 = Timing.BeginMeasure("Delayed Conversation Removes");
                        foreach (var convo in this.m_DelayedRemoves)
                        {
                            OnConversationRemoved(convo);
                        }
                        Timing.EndMeasure(idc2);
                        Timing.Mark("Done Loading");
                    });
            }
        }

        /// <summary>
        /// Detaches from each cached view model and from the conversation manager's events, then
        /// empties the cache. Removing a new delegate instance works because delegates compare
        /// equal when their target and method match.
        /// </summary>
        public override void Cleanup()
        {
            foreach (ConvoViewModel vm in m_CVMTable.Values)
            {
                vm.PropertyChanged -= new PropertyChangedEventHandler(OnConversationChanged);
                vm.Cleanup();
            }
            m_CVMTable.Clear();
            m_ConversationManager.OnConversationAdded -= new Action<Conversation,bool>(OnConversationAdded);
            m_ConversationManager.OnConversationRemoved -= new Action<Conversation>(OnConversationRemoved);
            m_ConversationManager.OnConversationShowStatusChanged -= new Action<Conversation>(OnConversationShowStatusChanged);
            base.Cleanup();
        }

        /// <summary>
        /// The delay check runs under the list lock. Otherwise the add is marshalled to the UI
        /// thread and rechecked with ShouldAddConversation, so a hidden or already listed
        /// conversation is skipped.
        /// </summary>
        private void OnConversationAdded(Conversation convo, bool fromStorage)
        {
            lock (m_ConvoList)
            {
                if (m_DelayUpdates)
                {
                    this.m_DelayedAdds.Add(convo);
                    return;
                }
            }
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                lock (m_ConvoList)
                {
                    if (ShouldAddConversation(convo))
                    {
                        m_ConvoList.Add(this.GetConvoViewModel(convo.Identifier));
                        m_ConvoListIndex.Add(convo.Identifier, new Object());
                        UpdateConversationEmpty();
                    }
                }
            });
        }

        /// <summary>
        /// Ignores the delay flag. A conversation that becomes visible is added. One that becomes
        /// hidden leaves the list and the index but stays cached in m_CVMTable. Emptiness is
        /// recomputed in both cases.
        /// </summary>
        private void OnConversationShowStatusChanged(Conversation convo)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                lock (m_ConvoList)
                {
                    if (ShouldAddConversation(convo))
                    {
                        m_ConvoList.Add(this.GetConvoViewModel(convo.Identifier));
                        m_ConvoListIndex.Add(convo.Identifier, new Object());
                    }
                    else if (ShouldRemoveConversation(convo))
                    {
                        m_ConvoList.Remove(this.GetConvoViewModel(convo.Identifier));
                        m_ConvoListIndex.Remove(convo.Identifier);
                    }
                    UpdateConversationEmpty();
                }
            });
        }

        /// <summary>
        /// Queues the conversation while updates are delayed. Otherwise the index check on the UI
        /// thread skips the scan when the conversation is not listed, and a match also drops its
        /// cached view model.
        /// </summary>
        private void OnConversationRemoved(Conversation convo)
        {
            lock (m_ConvoList)
            {
                if (m_DelayUpdates)
                {
                    this.m_DelayedRemoves.Add(convo);
                    return;
                }
            }
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                lock (m_ConvoList)
                {
                    if (m_ConvoListIndex.ContainsKey(convo.Identifier))
                    {
                        foreach (var vm in m_ConvoList)
                        {
                            if (vm.Identifier.Equals(convo.Identifier))
                            {
                                m_ConvoList.Remove(vm);
                                m_ConvoListIndex.Remove(convo.Identifier);
                                m_CVMTable.Remove(vm.Identifier);
                                UpdateConversationEmpty();
                                // Leaving the loop right after Remove is required, because
                                // changing the collection during foreach would throw on the next
                                // iteration.
                                break;
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Saves the flag so the next construction can show the right empty state before
        /// conversations load, then notifies both bound properties.
        /// </summary>
        private void UpdateConversationEmpty()
        {
            if (m_ConvoList.Count == 0)
            {
                m_IsEmpty = true;
                FileSystemStorage.SaveSetting(FileSystemStorage.Setting.ConvoScreen_IsEmpty, true);
            }
            else
            {
                m_IsEmpty = false;
                FileSystemStorage.SaveSetting(FileSystemStorage.Setting.ConvoScreen_IsEmpty, false);
            }
            SafelyRaisePropertyChanged("ConvoListEmpty");
            SafelyRaisePropertyChanged("NotConvoListEmpty");
        }

        /// <summary>
        /// Both checks use the index, so a conversation is added only once and only while
        /// ShowConversation is set. ShouldRemoveConversation below is the mirror case.
        /// </summary>
        private bool ShouldAddConversation(Conversation convo)
        {
            lock (m_ConvoList)
            {
                return !m_ConvoListIndex.ContainsKey(convo.Identifier) &&
                       convo.ShowConversation;
            }
        }

        private bool ShouldRemoveConversation(Conversation convo)
        {
            lock (m_ConvoList)
            {
                return m_ConvoListIndex.ContainsKey(convo.Identifier) &&
                       !convo.ShowConversation;
            }
        }

        /// <summary>
        /// Creates the view model lazily, opening the conversation and looking up its contact, so
        /// later calls for the same identifier return the same instance. The final read happens
        /// outside the lock.
        /// </summary>
        public ConvoViewModel GetConvoViewModel(string identifier)
        {
            lock (m_CVMTable)
            {
                if (!m_CVMTable.ContainsKey(identifier))
                {
                    ConvoViewModel vm = new ConvoViewModel(
                        m_ConversationManager.OpenConversation(identifier),
                        m_ContactManager.GetContact(identifier),
                        m_ContactsManagerViewModel);
                    m_CVMTable.Add(identifier, vm);
                    vm.PropertyChanged += new PropertyChangedEventHandler(OnConversationChanged);
                }
            }
            return m_CVMTable[identifier];
        }

        /// <summary>
        /// Only SortingTimestamp changes trigger a refresh, so other property changes do not
        /// re-sort the list.
        /// </summary>
        private void OnConversationChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("SortingTimestamp"))
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() => m_ConvoListView.View.Refresh());
            }
        }

        /// <summary>
        /// The live sorted view that the screen binds to. It reflects m_ConvoList, whereas
        /// OpenConversations returns a copy.
        /// </summary>
        public ICollectionView ConvoList
        {
            get
            {
                return m_ConvoListView.View;
            }
        }
    }
}
