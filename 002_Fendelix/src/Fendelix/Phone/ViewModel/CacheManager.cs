/*
 * Keeps images in isolated storage under datacache\, naming each file from its token's hash, and
 * caps tracked files at 20 MiB by evicting the least recently used. An in-memory list records each
 * file's name, size and a counter-based access time. Only the names are persisted to
 * ChatPictureList.xml, so the list survives restarts. Setup must run first: it creates the
 * directory, reloads and trims the list, and hooks conversation events so received previews are
 * saved and removed messages' images deleted. Every save and large-picture fetch trims, deleting
 * untracked files and the oldest entries beyond the cap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using MessageExtensions = Fendelix.Phone.Core.Datatypes.MessageExtensions;
using Fendelix.Phone.Platform;


namespace Fendelix.Phone.ViewModel
{
    public class CacheManager
    {
        /// <summary>
        /// 20971520 bytes is 20 × 1024 × 1024, the most TrimCache lets the tracked entries add up
        /// to.
        /// </summary>
        const int MAX_LARGE_PICS_STORAGE = 20971520;
        const string ROOT_DIRECTORY = "datacache\\";
        /// <summary>
        /// {0} receives the hex hash from MakeCacheFilename, so every cached file sits in
        /// ROOT_DIRECTORY with a _c.jpg suffix whatever the image type.
        /// </summary>
        const string BITMAP_CACHE_FILE = "datacache\\{0}_c.jpg";

        Wp7FileSystem m_FileSystem = new Wp7FileSystem();
        /// <summary>
        /// Entries hold cache file names already passed through MakeCacheFilename, not callers'
        /// tokens; these names are what ChatPictureList.xml stores.
        /// </summary>
        List<CacheEntry> m_Entries = new List<CacheEntry>();
        /// <summary>
        /// m_CacheLock guards m_Entries and the storage calls, and ChatPicLock guards the
        /// token-list file. Monitor locks are reentrant, so nested acquisitions by the same thread
        /// do not block.
        /// </summary>
        object m_CacheLock = new object();

        object ChatPicLock = new Object();
        ILogger Logger;
        /// <summary>
        /// Monotonic counter; a higher accessTime means more recently used, and TrimCache keeps the
        /// highest ones.
        /// </summary>
        int m_AccessTime;

        public CacheManager(ILogger logger) {
            Logger = logger.Get("pic-cache");
        }

        // This sets up the cache manager. This must be called manually after MainViewModel
        //  is initialized.
        public void Setup(IConversationManager convoManager) {
            m_FileSystem.CreateAllSubdirectoriesForFile(ROOT_DIRECTORY);
            // Tokens load before the event hooks below, since LoadCacheTokens replaces m_Entries
            // and would discard entries added by earlier events.
            LoadCacheTokens();

            convoManager.OnConversationAdded += OnConversationAdded;
            convoManager.OnMessageReceived += OnMessageReceived;
        }
        /// <summary>
        /// Only the self profile picture is removed; other cached images stay for the next run.
        /// </summary>
        public void Teardown() {
            DeleteSelfProfilePic();
        }

        class CacheEntry {
            public string filename;
            public long filesize;
            public int accessTime;
        }

        // This loads the MRU cache data from storage and reconciles it
        //  against the stored data. It should be called in the general
        //  boot sequence of the app as early as possible.
        void LoadCacheTokens() {
            List<string> tokens = LoadTokenList();
            m_Entries = new List<CacheEntry>();

            if (tokens != null) {
                foreach (string token in tokens) {
                    // Sizes are re-read from storage and access times follow file order: three
                    // names get 1, 2 and 3, so the last listed counts as newest after a restart.
                    m_Entries.Add(new CacheEntry {
                        filesize = m_FileSystem.GetFileSize(token),
                        filename = token,
                        accessTime = ++m_AccessTime
                    });
                }
            }

            // Run a Pass to make sure we are within storage bounds.
            TrimCache();
        }

        void OnConversationAdded(Conversation convo, bool fromStorage) {
            convo.OnMessagesRemoved += OnMessagesRemoved;
        }
        /// <summary>
        /// Deletion is keyed by content Uid, the same key OnMessageReceived saves previews under,
        /// so the matching file and list entry both go.
        /// </summary>
        void OnMessagesRemoved(List<Message> msgs) {
            foreach (var msg in msgs) {
                var content = MessageExtensions.ContentMessage.Extract(msg);
                if (content != null && content.Uid != null) {
                    DeleteBitmapFromStorage(content.Uid);
                }
            }
        }
        void OnMessageReceived(string qosid, Conversation convo, Message message, bool senderBlocked) {
            var content = MessageExtensions.ContentMessage.Extract(message);
            // The is test also rejects null. FromBase64String throws on malformed text, and
            // nothing here catches it.
            if (content is MessageExtensions.ContentMessage && content.Images.ContainsKey("preview")) {
                var data = content.Images["preview"];
                var bytes = System.Convert.FromBase64String(data);

                SaveBitmapToStorage(content.Uid, bytes, 0, bytes.Length);
                // Once stored, the preview is dropped from the message's image map, so the Base64
                // text is not kept alongside the file.
                content.Images.Remove("preview");
            }
        }

        /// <summary>
        /// Thumbnails skip the trim and access-time update that GetLargePicture performs; a missing
        /// file gives null.
        /// </summary>
        public BitmapImage GetThumbnail(string token)
        {
            return GetBitmapData(token);
        }

        public void SaveThumbnail(string token, byte[] data) {
            SaveBitmapToStorage(token, data, 0, data.Length);
        }

        // This is used to fetch a large picture from the cache.
        // If the picture is not in the cache, null is returned.
        public BitmapImage GetLargePicture(string pictoken)
        {
            // Trimming first means an entry evicted by the size cap is never returned.
            lock (m_CacheLock)
            {
                TrimCache();

                // The name hashed is pictoken as given; SaveLargePicture hashes token plus ".lg",
                // so finding that file needs the suffixed string.
                string cacheName = MakeCacheFilename(pictoken);
                foreach (var entry in m_Entries) {
                    if (cacheName.Equals(entry.filename)) {
                        // A hit moves the entry to the newest end for later trims. The new time is
                        // not persisted, since only names are saved.
                        entry.accessTime = ++m_AccessTime;
                        return GetBitmapData(pictoken);
                    }
                }

                // Since we have no legit entries, save out anyway to dump the list of
                //  files.
                SaveTokenList(m_Entries);

                return null;
            }
        }

        // This trims the cache to be <= MAX_LARGE_PICS_STORAGE bytes.
        //  You can call it when you want but all fetch operations
        //  call it automatically.
        void TrimCache() {
            // First, check our stored tokens against the raw files on storage
            //  get rid of extraneous files.
            string[] wsFileList = m_FileSystem.ListDirectoryContents(ROOT_DIRECTORY);
            // Directory listings give bare names while entries carry the ROOT_DIRECTORY prefix,
            // hence the prefix in the comparison and delete.
            foreach (string wsFile in wsFileList) {
                bool inCache = false;
                foreach (var file in m_Entries) {
                    if (file.filename.Equals(ROOT_DIRECTORY + wsFile)) {
                        inCache = true;
                        break;
                    }
                }
                if (!inCache) {
                    Logger.Info("Deleting unknown file {0}", wsFile);
                    m_FileSystem.DeleteFile(ROOT_DIRECTORY + wsFile);
                }
            }

            // Now cap our max storage size to our max
            bool dirty = false;
            long runningSize = 0;
            // The ToList copy lets DropEntry remove from m_Entries mid-loop. runningSize keeps
            // growing past the cap, so every older entry goes too: with 12, 6 and 4 MiB newest
            // first, totals run 12, 18, 22 and only the 4 MiB file is deleted. A single newest
            // file over 20 MiB is itself deleted.
            foreach (CacheEntry entry in m_Entries.OrderByDescending(entry => entry.accessTime).ToList())
            {
                // We are ordered by try in decreasing order, so any file after we have exceeded 
                //  max storage is one to delete.
                runningSize += entry.filesize;
                if (runningSize > MAX_LARGE_PICS_STORAGE)
                {
                    Logger.Info("Deleting cache file {0}", entry.filename);
                    m_FileSystem.DeleteFile(entry.filename);
                    DropEntry(entry);

                    dirty = true;
                }
            }

            // Save our token cache if we've removed anything
            if (dirty) {
                SaveTokenList(m_Entries);
            }
        }

        void DropEntry(CacheEntry entry) {
            m_Entries.Remove(entry);
        }

        long CurrentCacheSize {
            get {
                long totalSize = 0;
                foreach (var e in m_Entries)
                    totalSize += e.filesize;
                return totalSize;
            }
        }

        /// <summary>
        /// The ".lg" suffix gives the large picture a different hash, and so a different file, from
        /// a thumbnail saved under the same token.
        /// </summary>
        public void SaveLargePicture(string token, byte[] data)
        {
            SaveBitmapToStorage(token + ".lg", data, 0, data.Length);
            SaveTokenList(m_Entries);
        }

        /// <summary>
        /// Saved like any other image, so the profile picture is a tracked entry counting toward
        /// the cap.
        /// </summary>
        public void SaveSelfProfilePic(byte[] data)
        {
            SaveBitmapToStorage("self.profile", data, 0, data.Length);
        }

        public BitmapImage GetSelfProfilePic()
        {
            return GetBitmapData("self.profile");
        }

        public void DeleteSelfProfilePic()
        {
            DeleteBitmapFromStorage("self.profile");
        }

        public byte[] GetBitmapBytes(string name)
        {
            Stream rdr = GetBitmapDataFromStorage(name);
            if (rdr == null)
                return null;
            
            try {
                MemoryStream dst = new MemoryStream();
                byte[] buf = new byte[4096];
                int len;

                // Reading stops at the first read shorter than the 4096-byte buffer. A 10000-byte
                // file reads 4096, 4096 and 1808; exactly 8192 bytes takes a third read that
                // returns 0 and writes nothing.
                do {
                    len = rdr.Read(buf, 0, buf.Length);
                    dst.Write(buf, 0, len);
                } while (len >= buf.Length);

                return dst.ToArray();
            }
            catch (Exception e) {
                Wp7Logger.Base.Exception("GetBitmapBytes", e);
            }
            finally {
                rdr.Close();
            }

            return null;
        }
        BitmapImage GetBitmapData(string name) {
            // CreateOptions None, not the delayed default, decodes during SetSource, so the stream
            // can be closed in the finally block.
            BitmapImage source = new BitmapImage { CreateOptions = BitmapCreateOptions.None };
            Stream stream = GetBitmapDataFromStorage(name);
            if (stream == null)
                return null;
            try {
                source.SetSource(stream);
            }
            catch (Exception e) {
                Wp7Logger.Base.Exception("GetBitmapData", e);
            }
            finally {
                stream.Close();
            }
            // On a decode error the empty BitmapImage is still returned; null comes only when the
            // file cannot be opened.
            return source;

        }

        /// <summary>
        /// Returns an open read stream the caller must close, or null if the file is missing or
        /// opening throws.
        /// </summary>
        Stream GetBitmapDataFromStorage(string name)
        {
            lock (m_CacheLock)
            {
                Stream bitmapStream = null;
                try
                {
                    using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        string cacheName = MakeCacheFilename(name);
                        if (!storage.FileExists(cacheName))
                            return null;

                        return new IsolatedStorageFileStream(
                            cacheName,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.ReadWrite,
                            storage);
                    }
                }
                catch (Exception e)
                {
                    Logger.Debug(string.Format("Exception fetching bitmap {0}: {1}", name, e));
                }

                return bitmapStream;
            }
        }

        long DeleteBitmapFromStorage(string name)
        {
            lock (m_CacheLock)
            {
                long bytesDeleted = 0;

                Wp7FileSystem fs = new Wp7FileSystem();
                string cacheName = MakeCacheFilename(name);

                // The size is read before the existence check and returned as bytes deleted; the
                // list entry is dropped too, as trims only drop files that are not in the list.
                bytesDeleted = fs.GetFileSize(cacheName);

                if (fs.FileExists(cacheName))
                    fs.DeleteFile(cacheName);
                foreach (CacheEntry entry in m_Entries.Where(entry => entry.filename.Equals(cacheName)).ToList())
                    DropEntry(entry);
                SaveTokenList(m_Entries);

                return bytesDeleted;
            }
        }

        /// <summary>
        /// Math.Abs of the string hash, written in hex: a hash of -42 gives 42, "2a" and
        /// datacache\2a_c.jpg. Tokens whose hashes match or differ only in sign share one file, and
        /// Math.Abs throws OverflowException for int.MinValue.
        /// </summary>
        string MakeCacheFilename(string token)
        {
            int sanitized = Math.Abs(token.GetHashCode());
            return string.Format(BITMAP_CACHE_FILE, sanitized.ToString("x"));
        }

        /// <summary>
        /// The token here is already a cache file name. An existing entry only gets a new access
        /// time; size is recorded only when the entry is created.
        /// </summary>
        void TouchCacheEntry(string token, int size)
        {
            CacheEntry target = null;
            foreach (var file in m_Entries)
            {
                if (file.filename.Equals(token))
                {
                    target = file;
                    break;
                }
            }

            if (target == null) {
                target = new CacheEntry {
                    filename = token,
                    filesize = size,
                };
                m_Entries.Add(target);
            }

            target.accessTime = ++m_AccessTime;
        }

        void SaveBitmapToStorage(string name, byte[] data, int offset, int length)
        {
            lock (m_CacheLock)
            {
                string filename = MakeCacheFilename(name);
                // The entry is added before trimming so its size counts. Being newest, it is kept
                // unless it alone exceeds the cap; if dropped, the file written below is untracked
                // and the next trim deletes it.
                TouchCacheEntry(filename, length);

                TrimCache();
                // The list is saved before the write, so a failed write leaves a listed name with
                // no file, for which reads return null.
                SaveTokenList(m_Entries);

                try {
                    using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication()) {
                        // FileMode.Create overwrites any earlier file with the same hashed name.
                        // Write errors are swallowed by the empty catch; failures opening the
                        // store or file are logged below.
                        using (IsolatedStorageFileStream fileStream =
                            new IsolatedStorageFileStream(
                                filename,
                                FileMode.Create,
                                FileAccess.Write,
                                FileShare.ReadWrite,
                                storage)) {
                                    try {
                                        fileStream.Write(data, offset, length);
                                    }
                                    catch { } finally {
                                        fileStream.Close();
                                    }
                        }
                    }
                }
                catch (Exception e) {
                    Logger.Debug(string.Format("Exception saving bitmap {0}, {1}: {2}", name, filename, e));
                }
            }
        }

        /// <summary>
        /// Returns an open read stream for the caller to close, or null when the file is absent or
        /// isolated storage throws; other exception types propagate.
        /// </summary>
        FileStream LoadObject(string filename)
        {
            lock (m_CacheLock)
            {
                try
                {
                    using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (!isolatedStorage.FileExists(filename))
                            return null;

                        return new IsolatedStorageFileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, isolatedStorage);
                    }
                }
                catch (IsolatedStorageException e)
                {
                    if (Logger != null)
                        Logger.Error(String.Format("Unable to load object {0}", e));
                    return null;
                }
            }
        }

        /// <summary>
        /// Any existing file is deleted first, and a failed delete is logged and ignored. Then a
        /// fresh write stream opens, or null is returned on IsolatedStorageException.
        /// </summary>
        FileStream SaveObject(string filename)
        {
            lock (m_CacheLock)
            {
                try
                {
                    using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (isolatedStorage.FileExists(filename))
                        {
                            try
                            {
                                isolatedStorage.DeleteFile(filename);
                            }
                            catch (Exception e)
                            {
                                Logger.Error(String.Format("Unable to delete file {0}", e));
                            }
                        }

                        return new IsolatedStorageFileStream(filename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, isolatedStorage);
                    }
                }
                catch (IsolatedStorageException e)
                {
                    Logger.Error(String.Format("Unable to save object {0}", e));
                    return null;
                }
            }
        }

        /// <summary>
        /// Deletes by raw name, without cache-name hashing; I/O and isolated-storage failures are
        /// logged, not thrown.
        /// </summary>
        void RemoveObject(string filename)
        {
            lock (m_CacheLock)
            {
                try
                {
                    IsolatedStorageFile.GetUserStoreForApplication().DeleteFile(filename);
                }
                catch (System.IO.IOException e)
                {
                    if (Logger != null)
                        Logger.Error(String.Format("Unable to remove object {0}", e));
                }
                catch (IsolatedStorageException e)
                {
                    if (Logger != null)
                        Logger.Error(String.Format("Unable to remove object {0}", e));
                }
            }
        }

        /// <summary>
        /// Returns null, not an empty list, when the file is missing, the root is not chatpictures,
        /// or the XML is malformed; LoadCacheTokens then starts with no entries.
        /// </summary>
        List<string> LoadTokenList()
        {
            lock (ChatPicLock)
            {
                List<string> tokens = new List<string>();

                FileStream strm = LoadObject("ChatPictureList.xml");
                if (strm == null)
                    return null;

                XmlReader rdr = XmlReader.Create(strm);
                if (rdr == null)
                {
                    strm.Close();
                    return null;
                }

                try
                {
                    // This should be the root
                    rdr.Read();
                    // The early return still runs the finally that closes both reader and stream.
                    if (!"chatpictures".Equals(rdr.Name))
                        return null;

                    while (!rdr.EOF)
                    {
                        // manually do decoding
                        if ("token".Equals(rdr.Name))
                        {
                            // ReadInnerXml moves the reader past the element, so continue skips
                            // the Read that would otherwise jump over the next token.
                            tokens.Add(rdr.ReadInnerXml());
                            continue;
                        }

                        rdr.Read();
                    }
                }
                catch (XmlException)
                {
                    return null;
                }
                finally
                {
                    rdr.Close();
                    strm.Close();
                }

                return tokens;
            }
        }

        /// <summary>
        /// Writes a chatpictures root holding one token element per file name in list order; sizes
        /// and access times are rebuilt on load.
        /// </summary>
        void SaveTokenList(List<CacheEntry> entries)
        {
            lock (ChatPicLock)
            {
                FileStream strm = SaveObject("ChatPictureList.xml");
                if (strm == null)
                    return;

                XmlWriterSettings settings = new XmlWriterSettings();
                // Without the declaration the root is the first node, which the single Read in
                // LoadTokenList relies on.
                settings.OmitXmlDeclaration = true;

                XmlWriter wtr = XmlWriter.Create(strm, settings);
                wtr.WriteStartElement("chatpictures");
                foreach (CacheEntry token in entries)
                    wtr.WriteElementString("token", token.filename);
                wtr.WriteEndElement();

                wtr.Close();
                strm.Close();
            }
        }

    }

}
