/*
 * Caches values of T per string token in two tiers: an in-memory dictionary and files named after
 * the sanitized token under m_DirPath. Raw bytes become a T only through an OnLoadNewCacheItem
 * subscriber, which sets args.Result. GetCacheItem looks in memory first and then on disk, loading
 * the file through LoadCacheFromDisk, and raises OnCacheMiss only when no file exists. Storing
 * bytes writes them to disk, and DeleteCacheItem clears both tiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Fendelix.Phone.Core.Storage
{
    public class NewCacheItemEventArgs<T> : EventArgs
    {
        public readonly string Token;
        public readonly byte[] Data;
        /// <summary>
        /// Set by an OnLoadNewCacheItem handler; if it is left null, the in-memory tier is not
        /// updated.
        /// </summary>
        public T Result;

        public NewCacheItemEventArgs(string token, byte[] data)
        {
            Token = token;
            Data = data;
        }
    }

    public class DataCache<T> where T : class
    {
        public delegate void LoadNewCacheItem(object sender, NewCacheItemEventArgs<T> args);
        public event Action<string> OnCacheMiss;
        public event Action<string, Object> OnCacheItemLoaded;
        public event Action<string, Stream> OnCacheItemLoadedFromDisk;
        public event LoadNewCacheItem OnLoadNewCacheItem;

        private Dictionary<string, T> m_InMemory;

        private Dictionary<string, bool> m_DiskCache;


        private IFileSystem m_FileSystem;
        /// <summary>
        /// Joined to file names with no separator, so it must end with one for files to land inside
        /// the directory.
        /// </summary>
        private string m_DirPath;

        public DataCache(string dirpath, IFileSystem fileSystem)
        {
            m_InMemory = new Dictionary<string, T>();
            m_DiskCache = new Dictionary<string, bool>();

            m_DirPath = dirpath;
            m_FileSystem = fileSystem;
        }

        public void Setup()
        {

        }

        /// <summary>
        /// Adds or replaces the entry, then raises OnCacheItemLoaded with the new object. No file
        /// is written.
        /// </summary>
        public void UpdateCacheItem(string token, T inmemory)
        {
            if (!m_InMemory.ContainsKey(token))
            {
                m_InMemory.Add(token, inmemory);
            }
            else
            {
                m_InMemory[token] = inmemory;
            }

            if (OnCacheItemLoaded != null)
            {
                OnCacheItemLoaded(token, inmemory);
            }
        }

        private void UpdateCacheItem(string token, byte[] data, bool updateInMemory)
        {
            UpdateCacheItem(token, data, updateInMemory, true);
        }

        /// <summary>
        /// When updateInMemory is true and a converter is subscribed, the bytes are turned into a T
        /// and stored through the public overload. saveDataToCache controls whether the same bytes
        /// are then written to disk.
        /// </summary>
        private void UpdateCacheItem(string token, byte[] data, bool updateInMemory, bool saveDataToCache)
        {
            if ((updateInMemory) && (OnLoadNewCacheItem != null))
            {
                NewCacheItemEventArgs<T> args = new NewCacheItemEventArgs<T>(token, data);

                OnLoadNewCacheItem(this, args);

                if (args.Result != null)
                {
                    UpdateCacheItem(token, args.Result);
                }
            }

            if (saveDataToCache)
            {
                // Save bytes to disk.
                string tag = (GetSanitizedTokenName(token));
                string filePath = m_DirPath + tag;
                m_FileSystem.CreateAllSubdirectoriesForFile(filePath);
                m_FileSystem.WriteToFile(filePath, stream => { stream.Write(data, 0, data.Length); });
            }
        }

        /// <summary>
        /// Stores the bytes on disk and, when a subscriber can convert them, in memory as well.
        /// </summary>
        public void UpdateCacheItem(string token, byte[] data)
        {
            UpdateCacheItem(token, data, true);
        }

        /// <summary>
        /// Writes the bytes without conversion, then stores the supplied object, so the converter
        /// is never invoked.
        /// </summary>
        public void UpdateCacheItem(string token, byte[] data, T inmemory)
        {
            UpdateCacheItem(token, data, false);
            UpdateCacheItem(token, inmemory);
        }

        public void DeleteCacheItem(string token)
        {
            if (m_InMemory.ContainsKey(token))
            {
                m_InMemory.Remove(token);
            }

            GetSanitizedTokenName(token);

            string tag = (GetSanitizedTokenName(token));
            string filePath = m_DirPath + tag;

            if (m_FileSystem.FileExists(filePath))
            {
                m_FileSystem.DeleteFile(filePath);
            }
        }

        /// <summary>
        /// A null held in memory is removed and treated as absent. A disk load can refill memory
        /// through the conversion events, which is why memory is checked again after the load.
        /// </summary>
        public T GetCacheItem(string token)
        {
            T resultFromMemory = default(T);

            if (m_InMemory.ContainsKey(token))
            {
                resultFromMemory=m_InMemory[token];

                if (resultFromMemory==null)
                {
                    m_InMemory.Remove(token);
                }
            }

            if (resultFromMemory != null)
            {
                return resultFromMemory;
            }

            string tag = (GetSanitizedTokenName(token));
            string fileName = (GetSanitizedTokenName(token));

            string filePath = m_DirPath + fileName;

            // When the file exists, OnCacheMiss is not raised, even if loading does not end up
            // filling memory and null is returned.
            if (m_FileSystem.FileExists(filePath))
            {
                LoadCacheFromDisk(token, tag);
            }
            else
            {
                // Only notify cache miss if we didnt have cached data.
                if (OnCacheMiss != null)
                {
                    OnCacheMiss(token);
                }

            }

            if (m_InMemory.ContainsKey(token))
            {
                resultFromMemory = m_InMemory[token];

                if (resultFromMemory == null)
                {
                    m_InMemory.Remove(token);
                }
            }

            return resultFromMemory;

        }

        /// <summary>
        /// If OnCacheItemLoadedFromDisk has subscribers, they receive the open stream and nothing
        /// else happens here. Otherwise the file is copied in 1024-byte blocks until Read returns
        /// 0, then converted.
        /// </summary>
        private void LoadCacheFromDisk(string token, string tag)
        {
            MemoryStream data = new MemoryStream();

            string fileName = GetSanitizedTokenName(token);
            string filePath = m_DirPath + fileName;

            m_FileSystem.ReadFromFile(filePath, stream =>
            {
                if (OnCacheItemLoadedFromDisk != null)
                {
                    OnCacheItemLoadedFromDisk(token, stream);
                }
                else
                {
                    byte[] buffer = new byte[1024];
                    int read;
                    do
                    {
                        read = stream.Read(buffer, 0, buffer.Length);

                        data.Write(buffer, 0, read);
                    } while (read > 0);

                    // saveDataToCache is false so the bytes just read are not written back to the
                    // same file.
                    UpdateCacheItem(token, data.ToArray(), true, false);
                }
            });
        }

        /// <summary>
        /// Trims the token and replaces "@", "-" and "+" with "_" and ".." with "__". For example,
        /// "a.b@x-y+z..w" becomes "a.b_x_y_z__w". Tokens differing only in these characters map to
        /// the same file.
        /// </summary>
        private String GetSanitizedTokenName(string token)
        {
            return token.Trim().Replace("@", "_").Replace("-", "_").Replace("+", "_").Replace("..", "__");
        }

        /// <summary>
        /// Any key in memory counts, even one holding null. When inmemory is true, disk files are
        /// ignored.
        /// </summary>
        public bool ItemExists(string token, bool inmemory)
        {
            if (m_InMemory.ContainsKey(token))
            {
                return true;
            }

            if (inmemory)
            {
                return false;
            }

            GetSanitizedTokenName(token);
            string tag = (GetSanitizedTokenName(token));

            string filePath = m_DirPath + tag;

            if (m_FileSystem.FileExists(filePath))
            {
                return true;
            }

            return false;
        }

        public bool ItemExists(string token)
        {
            return ItemExists(token, false);
        }
    }
}
