/*
 * Supplies contact and group profile pictures to the views from two disk-backed caches, a tiny one
 * and a larger thumb one, and falls back to bundled default images while a picture is not ready.
 * Cache misses start downloads through the shared web task queue. Downloaded bytes are decoded one
 * at a time on the UI thread by a chained loader. That loader fills the thumb cache and, for
 * single contacts, a 64 by 64 tiny copy. Group pictures are built from the members' tiny images
 * and tagged with a hash of member picture timestamps and the theme, so they are rebuilt only when
 * that hash changes. The user's own picture goes through the cache manager instead.
 */
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.Platform;
using Fendelix.Phone.ViewComponents;
using Fendelix.Phone.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight.Threading;
using Microsoft.Xna.Framework.GamerServices;

namespace Fendelix.Phone.ViewModel
{
    public class ProfilePicManager
    {
        private IContactManager m_ContactManager;
        private CacheManager m_CacheManager;
        /// <summary>
        /// Holds 64 by 64 JPEG copies of single contacts' pictures, kept in the profilepics folder
        /// and keyed by contact identifier.
        /// </summary>
        private DataCache<BitmapImage> m_TinyImageCache;
        /// <summary>
        /// Holds full downloaded pictures and generated group pictures, kept in the thumbpics
        /// folder and keyed by contact identifier.
        /// </summary>
        private DataCache<BitmapImage> m_ThumbImageCache;
        private WebTaskManager m_ProfilePicDownloader;
        /// <summary>
        /// Read once at construction. The startup cleanup and GenerateHash compare against this
        /// value, so a later theme change is not seen by this instance.
        /// </summary>
        private bool isDarkTheme;
        private ILogger Logger;
        /// <summary>
        /// Used as a set of identifiers whose download or decode is in progress, so the same
        /// picture is not fetched twice at once; it is also the lock object for itself.
        /// </summary>
        private Dictionary<string,bool> m_CurrentlyDownloadingProfiles = new Dictionary<string, bool>();
        /// <summary>
        /// Shown for contacts whose picture is not cached yet, or who have none.
        /// </summary>
        private readonly BitmapImage DefaultProfileThumb = new BitmapImage(new Uri("/ContactDefault/thumb.jpg", UriKind.Relative));
        private readonly BitmapImage DefaultProfileTiny = new BitmapImage(new Uri("/ContactDefault/tiny.jpg", UriKind.Relative));
        /// <summary>
        /// Indexed by group member count, so a group with 0 to 9 members gets its own default
        /// picture; ten or more members get the last one.
        /// </summary>
        private BitmapImage[] DefaultGroupDisplayPic = new BitmapImage[]
        {
            new BitmapImage(new Uri("/ContactDefault/group_0.png",UriKind.RelativeOrAbsolute)), 
            new BitmapImage(new Uri("/ContactDefault/group_1.png",UriKind.RelativeOrAbsolute)), 
            new BitmapImage(new Uri("/ContactDefault/group_2.png",UriKind.RelativeOrAbsolute)), 
            new BitmapImage(new Uri("/ContactDefault/group_3.png",UriKind.RelativeOrAbsolute)), 
            new BitmapImage(new Uri("/ContactDefault/group_4.png",UriKind.RelativeOrAbsolute)),
            new BitmapImage(new Uri("/ContactDefault/group_5.png",UriKind.RelativeOrAbsolute)), 
            new BitmapImage(new Uri("/ContactDefault/group_6.png",UriKind.RelativeOrAbsolute)), 
            new BitmapImage(new Uri("/ContactDefault/group_7.png",UriKind.RelativeOrAbsolute)), 
            new BitmapImage(new Uri("/ContactDefault/group_8.png",UriKind.RelativeOrAbsolute)), 
            new BitmapImage(new Uri("/ContactDefault/group_9.png",UriKind.RelativeOrAbsolute))
        };


        /// <summary>
        /// Wires the caches and the contact manager together through event handlers; no download is
        /// started here.
        /// </summary>
        public ProfilePicManager(IContactManager cm, CacheManager cache, WebTaskManager webTasks, IConversationManager convo)
        {
            this.m_ContactManager = cm;
            this.m_CacheManager = cache; 

            this.Logger = ViewModelLocator.Logger.Get("ProfilePic");

            // Each cache has its own folder, so one identifier can have both a tiny and a thumb
            // entry.
            this.m_TinyImageCache = new DataCache<BitmapImage>("profilepics\\", new Wp7FileSystem());
            this.m_ThumbImageCache = new DataCache<BitmapImage>("thumbpics\\", new Wp7FileSystem());
            this.m_ProfilePicDownloader = webTasks;

            m_GroupPictureHashStorageContext = FileSystemStorage.GetProfilePicGroupHashStorageContext(new Wp7FileSystem());
            isDarkTheme = Theming.IsDarkTheme;

            // Remove group picture hashes that is not for the current theme
            var remove = new List<string>();
            // Drops stored group hashes, and their thumbnails, that were made under the other
            // theme. Group pictures are drawn on the theme background brush, so they must be
            // rebuilt. A cleared THEME_MASK bit marks a dark-theme hash, as GenerateHash sets it.
            lock(m_GroupPictureHashStorageContext.Items)
            {
                foreach(KeyValuePair<string,long> item in m_GroupPictureHashStorageContext.Items)
                {
                    var is_dark_theme_item = (item.Value & THEME_MASK) == 0;
                    if(is_dark_theme_item == isDarkTheme)
                        continue;

                    m_ThumbImageCache.DeleteCacheItem(item.Key);
                    remove.Add(item.Key);
                }

                // Removal happens after the loop because a dictionary cannot be changed while it
                // is being enumerated.
                foreach(var id in remove)
                    m_GroupPictureHashStorageContext.Items.Remove(id);

                // Marked dirty even when nothing was removed.
                m_GroupPictureHashStorageContext.NotifyDirty();
            }


            #region ThumbCache events
            // Makes bindings on the contact re-read its picture once the thumb cache holds an
            // image.
            m_ThumbImageCache.OnCacheItemLoaded += (token, img) => 
            { 
                Contact c = m_ContactManager.GetContact(token);
                c.NotifyPropertyChanged(Fendelix.Phone.Core.Datatypes.Contact.PropertyNames.DisplayPicThumbUri); 
            };

            // Decodes a picture read back from disk. If decoding throws, the bitmap without a
            // source is still put into the cache.
            m_ThumbImageCache.OnCacheItemLoadedFromDisk += (token, stream) => 
            {
                BitmapImage img = new BitmapImage();
                img.CreateOptions = BitmapCreateOptions.None;
                try
                {
                    img.SetSource(stream);
                }
                catch
                {
                }

                m_ThumbImageCache.UpdateCacheItem(token, img); 
            };

            // New raw data given to the cache is decoded on the UI thread by CreateBitmap and
            // stored only if decoding succeeds.
            m_ThumbImageCache.OnLoadNewCacheItem += (sender, args) =>
                {
                    CreateBitmap(args.Data, (BitmapImage img) =>
                        {
                            m_ThumbImageCache.UpdateCacheItem(args.Token, img);
                        });
                };   

            m_ThumbImageCache.OnCacheMiss += (identifier) =>
                {
                    // Cache miss; save contact picture to cache
                    var contact = m_ContactManager.GetContact(identifier);

                    // Group profile pics are displayed as per the existing members in the group - no individual profile pics. Generate it on cache miss
                    if(contact.IsGroup)
                    {
                        // Clearing the stored hash makes GetGroupPicHash return 0, so
                        // GenerateGroupProfilePic does not skip the rebuild as up to date.
                        lock (m_GroupPictureHashStorageContext.Items)
                        {
                            m_GroupPictureHashStorageContext.Items.Remove(identifier);
                            m_GroupPictureHashStorageContext.NotifyDirty();
                        }
                        GenerateGroupProfilePic(contact);
                        
                    }
                    else if(contact.HasProfilePic && !contact.DisplayPicThumbUri.StartsWith("/"))
                    {
                        // Reached only for a non-group contact that has a picture and whose thumb
                        // URI does not start with a slash, so app-relative paths are never
                        // downloaded.
                        SaveProfilePicToCache(contact);
                    }
                };
            #endregion
         
            #region TinyCache events
            // Same decoding as in the thumb cache; the PixelHeight value read after SetSource is
            // discarded.
            m_TinyImageCache.OnCacheItemLoadedFromDisk += (token, stream) =>
                {
                    BitmapImage img = new BitmapImage();
                    img.CreateOptions = BitmapCreateOptions.None;
                    try
                    {
                        img.SetSource(stream);
                        var anySize = img.PixelHeight;
                    }
                    catch
                    {
                    }

                    m_TinyImageCache.UpdateCacheItem(token, img); 
                };

            m_TinyImageCache.OnCacheItemLoaded += (token, img) => 
            { 
                Contact c = m_ContactManager.GetContact(token); 
                c.NotifyPropertyChanged(Fendelix.Phone.Core.Datatypes.Contact.PropertyNames.DisplayPicThumbUri); 
            };

            m_TinyImageCache.OnLoadNewCacheItem += (sender,args) =>
                {
                    CreateBitmap(args.Data, (BitmapImage img) =>
                    {
                        m_TinyImageCache.UpdateCacheItem(args.Token, img);
                    });
                    
                };
            // One download fills both caches, since ChainProfilePicLoading writes the thumb and
            // the tiny copy from the same data.
            m_TinyImageCache.OnCacheMiss += (identifier) =>
                {
                    var contact = m_ContactManager.GetContact(identifier);
                    if (!contact.HasProfilePic)
                        return;

                    SaveProfilePicToCache(contact);
                };
            #endregion

            // Only pictures already in the tiny cache are refreshed. Both cached copies are
            // dropped, and the picture is downloaded again if the contact still has one.
            m_ContactManager.OnProfilePictureUpdated += (jid) =>
                {
                    if (!m_TinyImageCache.ItemExists(jid))
                        return;

                    var contact = m_ContactManager.GetContact(jid);
                    
                    m_TinyImageCache.DeleteCacheItem(jid);
                    m_ThumbImageCache.DeleteCacheItem(jid);

                    if(contact.HasProfilePic)
                        SaveProfilePicToCache(contact);
                };

            #region Optimization

            m_DelayLoadingThumbs = new Dictionary<string, bool>();
            // Until the view model locator reports loaded, GetProfilePicThumb only records which
            // thumbs were asked for.
            if(!ViewModelLocator.IsLoaded)
            {
                m_DelayPicLoading = true;
                // Each recorded identifier is asked for again on the UI thread with notify set. A
                // cached picture then raises a property change, so the view re-reads it.
                ViewModelLocator.OnLoaded += () =>
                    {
                        if(m_DelayPicLoading)
                        {
                            m_DelayPicLoading = false;
                            foreach (var j in m_DelayLoadingThumbs.Keys)
                            {
                                // Copies the loop variable so each queued lambda keeps its own
                                // identifier.
                                var jid = j;
                                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                                {
                                    GetProfilePicThumb2(jid, true);
                                });
                            }
                            // The queued calls hold their own copies of the identifiers, so the
                            // keys can be cleared right away.
                            m_DelayLoadingThumbs.Clear();
                        }
                    };
            }
            #endregion
        }


        /// <summary>
        /// The identifier is marked as in progress under the lock before the download starts, so a
        /// second call for it returns at once. The mark is removed on a failed download, on an
        /// exception while handling the response, or when ChainProfilePicLoading has decoded the
        /// picture.
        /// </summary>
        private void SaveProfilePicToCache(Contact contact)
        {
            lock (m_CurrentlyDownloadingProfiles)
            {
                if (m_CurrentlyDownloadingProfiles.ContainsKey(contact.Identifier))
                    return;

                m_CurrentlyDownloadingProfiles[contact.Identifier] = true;
            }

            // The contact's thumb URI is fetched with a GET request through the shared web task
            // queue.
            var miniPictureTask = new WebTask(new Uri(contact.DisplayPicThumbUri), null, "", "GET", 2);
            m_ProfilePicDownloader.Enqueue(miniPictureTask);
            miniPictureTask.OnStateChanged += (WebTask sender, WebTask.State state, string description) =>
            {
                if(state == WebTask.State.STATE_FAILED)
                {
                    lock(m_CurrentlyDownloadingProfiles)
                    {
                        m_CurrentlyDownloadingProfiles.Remove(contact.Identifier);
                    }
                }
                else if (state == WebTask.State.STATE_COMPLETE)
                {
                    try
                    {
                        var data = sender.ResponseData;
                        // Responses under 100 bytes are not treated as a picture and are not
                        // decoded.
                        if (data.Length < 100)
                            return;

                        // Profile pictures gets saved in groups to not hit performance down too much
                        ChainProfilePicLoading(contact.Identifier, data);

                    }
                    catch (Exception)
                    {
                        lock (m_CurrentlyDownloadingProfiles)
                        {
                            m_CurrentlyDownloadingProfiles.Remove(contact.Identifier);
                        }
                    }
                }
            };
        }

        private Dictionary<string, byte[]> m_ProfilePicsPending = new Dictionary<string,byte[]>();
        private object m_ProfilePicLock = new object();

        /// <summary>
        /// Starts the next waiting picture. It posts to the UI thread and, if anything is pending,
        /// loads the first entry. That entry stays in m_ProfilePicsPending until its own load
        /// removes it.
        /// </summary>
        private void ChainProfilePicLoading()
        {
            GalaSoft.MvvmLight.Threading.DispatcherHelper.UIDispatcher.BeginInvoke(() =>
                {
                    lock (m_ProfilePicLock)
                    {
                        if (m_ProfilePicsPending.Count() == 0)
                            return;

                        var pair = m_ProfilePicsPending.First();

                        ChainProfilePicLoading(pair.Key, pair.Value);
                    }
                });
        }

        private bool m_CurrentlyLoading;
        /// <summary>
        /// Decodes pictures one at a time. While a load runs, new data waits in
        /// m_ProfilePicsPending by identifier: the first data queued for an identifier is kept and
        /// later data for it is dropped. Otherwise the method sets the loading flag and decodes on
        /// the UI thread. When done it clears the flag and pulls the next pending entry, so queued
        /// pictures load one after another.
        /// </summary>
        private void ChainProfilePicLoading(string jid, byte[] data)
        {
            lock (m_ProfilePicLock)
            {
                if (m_CurrentlyLoading)
                {
                    if (!m_ProfilePicsPending.ContainsKey(jid))
                        m_ProfilePicsPending[jid] = data;

                    return;
                }

                m_CurrentlyLoading = true;

                var contact = m_ContactManager.GetContact(jid);


                // All decoding and cache writes happen in one UI dispatcher callback, because
                // BitmapImage and WriteableBitmap are used there.
                GalaSoft.MvvmLight.Threading.DispatcherHelper.UIDispatcher.BeginInvoke(
                    delegate()
                    {
                        CreateBitmap(data, (BitmapImage img) =>
                        {
                            // Stores the raw bytes together with the decoded image under the
                            // identifier.
                            m_ThumbImageCache.UpdateCacheItem(jid, data, img);
                        });

                        // Group pictures are generated rather than downloaded, so they get no tiny
                        // copy here.
                        if (!contact.IsGroup)
                        {

                            #region TINY CACHE
                            // Data that does not decode gets no tiny copy, as in CreateBitmap; the
                            // failure must not skip the reset of the loading flag below.
                            try
                            {
                                // Save bitmap in tiny cache
                                MemoryStream stream = new MemoryStream(data);

                                var source_img = new BitmapImage();
                                source_img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                                source_img.SetSource(stream);
                                var writable_bitmap = new WriteableBitmap(source_img);

                                var smallStream = new MemoryStream();
                                // Scales the decoded picture to a 64 by 64 JPEG at quality 100 for
                                // the tiny cache.
                                writable_bitmap.SaveJpeg(smallStream, 64, 64, 0, 100);

                                byte[] smallPicData = smallStream.ToArray();
                                CreateBitmap(smallPicData, (BitmapImage img) =>
                                    {
                                        m_TinyImageCache.UpdateCacheItem(contact.Identifier, smallPicData, img);
                                    });
                            }
                            catch
                            {
                            }
                            #endregion
                        }

                        // Clears the in-progress mark so a later picture update can download this
                        // contact again.
                        lock (m_CurrentlyDownloadingProfiles)
                        {
                            m_CurrentlyDownloadingProfiles.Remove(contact.Identifier);
                        }

                        m_CurrentlyLoading = false;
                        // Removes this identifier from the queue, which matters when its load came
                        // from the pending list, and then chains to the next entry.
                        m_ProfilePicsPending.Remove(jid);
                        ChainProfilePicLoading();

                        // Makes bindings re-read the contact's picture now that both caches are
                        // updated.
                        contact.NotifyPropertyChanged(Contact.PropertyNames.DisplayPicThumbUri);
                    }
                );
            }
        }

        /// <summary>
        /// Decodes bytes into a BitmapImage on the UI thread, at once if already there, and calls
        /// callback only when decoding succeeds. A decode failure produces no callback.
        /// </summary>
        private void CreateBitmap(byte[] data, Action<BitmapImage> callback)
        {
            GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
            {
                try
                {
                    var img = new BitmapImage();
                    img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    img.SetSource(new MemoryStream(data));
                    callback(img);
                }
                catch
                {
                }
            });
        }


        /// <summary>
        /// Downloads the user's own picture with a direct web request, outside the web task queue,
        /// and passes the bytes to the cache manager.
        /// </summary>
        private void SaveSelfProfilePicToCache(string url)
    {
        lock (m_CurrentlyDownloadingProfiles)
        {
            var request = System.Net.WebRequest.CreateHttp(url);
            request.Method = "GET";
            request.AllowReadStreamBuffering = true;
                    
            request.BeginGetResponse(asResponse => {
                try
                {
                    var stream = new MemoryStream();
                    using (var response = request.EndGetResponse(asResponse))
                    {
                        using (var respStream = response.GetResponseStream())
                        {

                            byte[] buffer = new byte[100];

                            int len;
                            // Reads in 100-byte chunks and stops after the first read that returns
                            // fewer than 100 bytes.
                            do
                            {
                                len = respStream.Read(buffer, 0, buffer.Length);
                                stream.Write(buffer, 0, len);
                            }while(len >= buffer.Length);
                        }
                    }

                    byte[] data = stream.ToArray();
                    // Less than 100 bytes is treated as not a picture and is not saved.
                    if (data.Length < 100)
                        return;

                    m_CacheManager.SaveSelfProfilePic(stream.ToArray());

                }
                catch (Exception)
                {
                }
            }, request);
        }
    }

    public bool HasProfilePicTiny2(string identifier)
    {
        return true;
    }

    /// <summary>
    /// Reports whether a contact's tiny picture is ready. A contact without a picture counts as
    /// ready, since the default is used. Otherwise a missing item is asked for from the tiny cache
    /// and false is returned, which GenerateGroupProfilePic waits on.
    /// </summary>
    public bool HasProfilePicTiny(string identifier)
    {
        var c = m_ContactManager.GetContact(identifier);

        if(!c.HasProfilePic)
            return true;

        if (!m_TinyImageCache.ItemExists(identifier))
        {
            m_TinyImageCache.GetCacheItem(identifier);
            return false;
        }

        return true;
    }

        public BitmapImage GetProfilePicTiny(string identifier, bool cacheOnly)
        {
            return GetProfilePicTiny2(identifier, cacheOnly);
        }

        /// <summary>
        /// With cacheOnly set, returns null whenever no cached picture exists, which lets
        /// PreloadForGroupProfilePic tell real pictures from defaults; without it, falls back to
        /// DefaultProfileTiny. Example: a contact with no picture gives null with cacheOnly and the
        /// default tiny image without it.
        /// </summary>
        public BitmapImage GetProfilePicTiny2(string identifier, bool cacheOnly)
        {
            var c = m_ContactManager.GetContact(identifier);

            BitmapImage result = null;
            if (!c.HasProfilePic)
            {
                if (cacheOnly)
                    return null;

                return DefaultProfileTiny;
            }

            result = m_TinyImageCache.GetCacheItem(identifier);
            if(result != null)
            {
                return result;
            }
           
            if(cacheOnly)
                return null;

            if(c.IsGroup)
                return DefaultProfileTiny;

            return DefaultProfileTiny;
        }

        /// <summary>
        /// Chooses the fallback thumb. For example, a group of 3 members gets group_3.png, and a
        /// group of 12 is capped by Math.Min to index 9 and gets group_9.png.
        /// </summary>
        private BitmapImage GetDefaultProfileThumb(Contact contact)
        {
            // Uses the member count as an index into the ten default group pictures; larger
            // groups get the last one.
            if (contact.IsGroup)
                return DefaultGroupDisplayPic[Math.Min(contact.GroupMembers.Count(), DefaultGroupDisplayPic.Length - 1)];
            return DefaultProfileThumb;
        }


        #region Optimization

        /// <summary>
        /// Set while the view model locator is not loaded yet; GetProfilePicThumb then only records
        /// identifiers instead of touching the cache.
        /// </summary>
        private bool m_DelayPicLoading;
        /// <summary>
        /// Used as a set of identifiers to ask for again once loading completes.
        /// </summary>
        private Dictionary<string,bool> m_DelayLoadingThumbs;

        #endregion
        /// <summary>
        /// Before load, returns a default thumb and remembers the identifier for the retry in the
        /// constructor's OnLoaded handler.
        /// </summary>
        public BitmapImage GetProfilePicThumb(string identifier)
        {
            if(m_DelayPicLoading)
            {
                m_DelayLoadingThumbs[identifier] = true;
                return GetDefaultProfileThumb(m_ContactManager.GetContact(identifier));
            }

            return GetProfilePicThumb2(identifier, false);
        }

        /// <summary>
        /// With notify false, returns the cached thumb or a default one. With notify true, as in
        /// the delayed retry, it returns null on a miss and raises DisplayPicThumbUri on a hit, so
        /// bindings pick up the image.
        /// </summary>
        private BitmapImage GetProfilePicThumb2(string identifier, bool notify)
        {
            var result = m_ThumbImageCache.GetCacheItem(identifier);
            if (result != null)
            {
                if(notify)
                {
                    var contact = m_ContactManager.GetContact(identifier);
                    contact.NotifyPropertyChanged(Contact.PropertyNames.DisplayPicThumbUri);
                }

                return result;
            }
            if(notify)
                return null;

            return GetDefaultProfileThumb(m_ContactManager.GetContact(identifier));
        }

        /// <summary>
        /// Loads the original picture straight from its URI, without either cache.
        /// </summary>
        public BitmapImage GetProfilePicOrig(Contact contact)
        {
            return new BitmapImage(new Uri(contact.DisplayPicOrigUri, UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Returns the cached own picture. On a miss, it starts a background download and returns a
        /// bitmap that loads the same URL directly, so something shows at once. Both use the same
        /// ts value taken from the current file time.
        /// </summary>
        public BitmapImage GetSelfProfilePic(string baseurl)
        {
            var result = m_CacheManager.GetSelfProfilePic();

            if (result == null)
            {
                // Start async download in background
                long ts = DateTime.Now.ToFileTime();
                SaveSelfProfilePicToCache(baseurl + "/thumb.jpg?ts=" + ts);

                return new BitmapImage(new Uri(baseurl + "/thumb.jpg?ts=" + ts,UriKind.RelativeOrAbsolute));
            }
            return result;
        }

        public void DeleteSelfProfilePic()
        {
            this.m_CacheManager.DeleteSelfProfilePic();
        }

        #region Group Profile Pics

        /// <summary>
        /// Bit 27 of a group hash: clear for the dark theme, set for the light theme.
        /// </summary>
        private const uint THEME_MASK = 0x08000000;
        /// <summary>
        /// Stores, per group identifier, the hash of the inputs that the cached group thumb was
        /// made from.
        /// </summary>
        private DictionaryStorageContext m_GroupPictureHashStorageContext;

        public void GenerateGroupProfilePic2(Contact contact)
        {
        }
        public void CheckGenerateGroupProfilePic(Contact contact)
        {
            GenerateGroupProfilePic(contact);
        }

        /// <summary>
        /// Rebuilds a group's thumb only when the stored hash differs from the expected one and
        /// every member's tiny picture is ready; otherwise it returns without doing anything. The
        /// hashes and the build come from the instance held by ViewModelLocator.MainStatic, and the
        /// build runs on the UI thread.
        /// </summary>
        public void GenerateGroupProfilePic(Contact contact)
        {
            var stored_hash = ViewModelLocator.MainStatic.ProfilePicManager.GetGroupPicHash(contact.Identifier);
            var expected_hash = ViewModelLocator.MainStatic.ProfilePicManager.GetExpectedGroupPicHash(contact);

            var missing_group_profiles = 0;
            if (stored_hash == expected_hash)
                return;

            // Wait until all uof the group profile pics has been loaded (there are no need to generate group icon just to have it changed again a second later
            List<string> members = new List<string>();
            foreach (var m in contact.GroupMembers)
                members.Add(m);

            foreach (var member in members)
            {
                // HasProfilePicTiny also asks the tiny cache for members that are missing, so
                // their loading starts during this check.
                if (!HasProfilePicTiny(member))
                {
                    missing_group_profiles++;
                }
            }
            if (missing_group_profiles > 0)
                return;
            
            DispatcherHelper.CheckBeginInvokeOnUI(
                   () =>
                   {
                       uint expected_hash2;
                       List<BitmapImage> precachedImages = ViewModelLocator.MainStatic.ProfilePicManager.PreloadForGroupProfilePic(contact, out expected_hash2);
                       ViewModelLocator.MainStatic.ProfilePicManager.CreateGroupProfilePic(contact, precachedImages, expected_hash2);
                   });
        }


        /// <summary>
        /// Returns 0 when no hash is stored for the group.
        /// </summary>
        private long GetGroupPicHash(string id)
        {
            lock (m_GroupPictureHashStorageContext.Items)
            {
                if(m_GroupPictureHashStorageContext.Items.ContainsKey(id))
                    return m_GroupPictureHashStorageContext.Items[id];
            }
            return 0;
        }

        /// <summary>
        /// Hashes each member's picture timestamp in member order, using 0 for members without a
        /// picture, so a change in membership, order or any member's timestamp gives GenerateHash
        /// different input. A non-group gives 0.
        /// </summary>
        private uint GetExpectedGroupPicHash(Contact g)
        {
            if (!g.IsGroup)
                return 0;

            List<int> profile_pic_ts = new List<int>();
            foreach (var j in g.GroupMembers)
            {
                var c = m_ContactManager.GetContact(j);
                profile_pic_ts.Add(c.HasProfilePic ? c.DisplayPicTimestamp.GetHashCode() : 0);
            }

            return GenerateHash(profile_pic_ts);
        }

        /// <summary>
        /// Collects each member's cached tiny image, using DefaultProfileTiny where none is cached.
        /// Only the timestamps of members whose cached image was used go into the hash, and that
        /// hash is the one stored with the generated picture.
        /// </summary>
        private List<BitmapImage> PreloadForGroupProfilePic(Contact g, out uint hash)
        {
            List<string> members = g.GroupMembers;
            List<BitmapImage> precachedImages = new List<BitmapImage>(members.Count());
            List<int> profile_pic_ts = new List<int>();


            foreach (var j in members)
            {
                var img = GetProfilePicTiny(j, cacheOnly: true);
                var c = m_ContactManager.GetContact(j);
                if (img != null)
                {
                    profile_pic_ts.Add(c.HasProfilePic ? c.DisplayPicTimestamp.GetHashCode() : 0);
                    precachedImages.Add(img);
                }
                else
                { // Use default image
                    precachedImages.Add(DefaultProfileTiny);
                }
            }

            // Create hash to compare with
            hash = GenerateHash(profile_pic_ts);
            return precachedImages;
        }

        /// <summary>
        /// Rotates the running value left by 7 bits and XORs in each timestamp hash, then does one
        /// more step with the list length, so lists that differ only by trailing zeros still mix in
        /// different counts. Example of the rotation: 0x00000001 becomes 0x00000080, and 0x80000000
        /// becomes 0x00000040. Finally bit 27 is overwritten with the theme flag.
        /// </summary>
        private uint GenerateHash(List<int> timestampHashes)
        {
            uint hash = 0x76812E45;

            foreach (var timestampHash in timestampHashes)
            {
                hash = ((hash << 7) | (hash >> 25)) ^ (uint)timestampHash;
            }

            hash = ((hash << 7) | (hash >> 25)) ^ (uint)timestampHashes.Count();

            hash &= ~THEME_MASK; // Clear theme bit
            hash |= isDarkTheme ? 0 : THEME_MASK; // Save whether we are using dark theme

            return hash;
        }

        /// <summary>
        /// Renders the picture, stores its hash, then writes the JPEG bytes into the thumb cache;
        /// non-groups are ignored.
        /// </summary>
        private void CreateGroupProfilePic(Contact g, List<BitmapImage> precachedImages, uint hash)
        {
            if (!g.IsGroup)
                return;

            byte[] group_profile_data = GetGroupProfilePicture(precachedImages);

            lock(m_GroupPictureHashStorageContext.Items)
            {
                m_GroupPictureHashStorageContext.Items[g.Identifier] = hash;
                m_GroupPictureHashStorageContext.NotifyDirty();
            }

            // Only raw bytes are passed here; this overload carries no decoded image.
            m_ThumbImageCache.UpdateCacheItem(g.Identifier, group_profile_data);
        }


        /// <summary>
        /// Draws GroupPortraitControl with the given images on a 96 by 96 canvas with the theme
        /// background. It renders that into a WriteableBitmap and returns it as a JPEG at quality
        /// 100. It builds UI elements, so it runs inside GenerateGroupProfilePic's UI dispatcher
        /// callback.
        /// </summary>
        private byte[] GetGroupProfilePicture(List<BitmapImage> profiles)
        {
            Canvas root = new Canvas();
            root.VerticalAlignment = VerticalAlignment.Top;
            root.HorizontalAlignment = HorizontalAlignment.Left;
            root.Background = Fendelix.Phone.ViewComponents.Theming.BackgroundBrush;
            root.Width = 96;
            root.Height = 96;

            var ctrl = new GroupPortraitControl(profiles);
            root.Children.Add(ctrl);

            MemoryStream stream = new MemoryStream();

            // A null transform renders the canvas as laid out.
            var bitmap = new WriteableBitmap(root, null);

            bitmap.SaveJpeg(stream, (int)root.Width, (int)root.Height, 0, 100);

            return stream.ToArray();
        }
        #endregion
    }
}
