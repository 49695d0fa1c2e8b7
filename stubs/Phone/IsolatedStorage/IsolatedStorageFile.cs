// Stand-in for the phone's System.IO.IsolatedStorage.IsolatedStorageFile (Windows Phone 7.1):
// the app's private store. The phone's paths ("core\\convos\\x.bin", "\\", "Contacts.sdf") are
// relative to the store and use '\' (a '/' is taken as a separator too, as Path.Combine adds one
// on this machine); here they map to a folder on this machine.
//
// Knob: IsolatedStorageFile.RootFolder is that folder. It defaults to the environment variable
// FENDELIX_STORE, or else <LocalApplicationData>/Fendelix.Phone/isostore. Tests and runs set it
// to a folder of their own. A set value holds for the setting code's execution flow (an
// AsyncLocal: it follows into the threads and timers started from there), so one process can
// host several simulated phones, each with its own store; IsolatedStorageSettings follows it.
// The folder is created when first used.
using System;
using System.IO;
using System.Linq;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageFile : IDisposable
    {
        private static readonly object s_Lock = new object();
        private static string s_RootFolder;
        private static readonly System.Threading.AsyncLocal<string> s_FlowRootFolder = new System.Threading.AsyncLocal<string>();

        /// <summary>The folder on this machine that holds the app's store (a test/run setting).</summary>
        public static string RootFolder
        {
            get
            {
                if (s_FlowRootFolder.Value != null)
                {
                    return s_FlowRootFolder.Value;
                }
                lock (s_Lock)
                {
                    if (s_RootFolder == null)
                    {
                        string folder = Environment.GetEnvironmentVariable("FENDELIX_STORE");
                        if (string.IsNullOrEmpty(folder))
                        {
                            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                            if (string.IsNullOrEmpty(appData))
                            {
                                appData = Path.GetTempPath();
                            }
                            folder = Path.Combine(appData, "Fendelix.Phone", "isostore");
                        }
                        s_RootFolder = Path.GetFullPath(folder);
                    }
                    return s_RootFolder;
                }
            }
            set
            {
                s_FlowRootFolder.Value = Path.GetFullPath(value);
            }
        }

        private readonly string m_Root;

        private IsolatedStorageFile(string root)
        {
            m_Root = root;
            Directory.CreateDirectory(m_Root);
        }

        public static IsolatedStorageFile GetUserStoreForApplication()
        {
            return new IsolatedStorageFile(RootFolder);
        }

        /// <summary>
        /// Maps a store path to its place on this machine. The store has no way out of itself, so
        /// ".." is refused as on the phone.
        /// </summary>
        internal static string MapPath(string root, string path)
        {
            string[] parts = (path ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Contains(".."))
            {
                throw new IsolatedStorageException("Path must be inside the isolated store: " + path);
            }
            return parts.Length == 0 ? root : Path.Combine(root, Path.Combine(parts));
        }

        internal string MapPath(string path)
        {
            return MapPath(m_Root, path);
        }

        public bool FileExists(string path)
        {
            return File.Exists(MapPath(path));
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(MapPath(path));
        }

        /// <summary>Creates the directory and any missing parents, as the phone does.</summary>
        public void CreateDirectory(string dir)
        {
            Directory.CreateDirectory(MapPath(dir));
        }

        /// <summary>As on the phone, a missing file or one that a stream holds open is not deleted.</summary>
        public void DeleteFile(string file)
        {
            string full = MapPath(file);
            if (!File.Exists(full) || IsolatedStorageFileStream.IsOpen(full))
            {
                throw new IsolatedStorageException("Unable to delete file: " + file);
            }
            File.Delete(full);
        }

        /// <summary>
        /// searchPattern is a store directory plus a name pattern ("core\\*", "*"); the bare names of
        /// the matching files are returned. A directory that does not exist gives none.
        /// </summary>
        public string[] GetFileNames(string searchPattern)
        {
            string dir, pattern;
            SplitPattern(searchPattern, out dir, out pattern);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern).Select(Path.GetFileName).ToArray() : new string[0];
        }

        /// <summary>As GetFileNames, for the directories.</summary>
        public string[] GetDirectoryNames(string searchPattern)
        {
            string dir, pattern;
            SplitPattern(searchPattern, out dir, out pattern);
            return Directory.Exists(dir) ? Directory.GetDirectories(dir, pattern).Select(Path.GetFileName).ToArray() : new string[0];
        }

        private void SplitPattern(string searchPattern, out string dir, out string pattern)
        {
            int last = searchPattern.LastIndexOfAny(new[] { '\\', '/' });
            dir = MapPath(last < 0 ? "" : searchPattern.Substring(0, last));
            pattern = searchPattern.Substring(last + 1);
            if (pattern.Length == 0)
            {
                pattern = "*";
            }
        }

        /// <summary>Nothing stays open between calls, so there is nothing to release.</summary>
        public void Dispose()
        {
        }
    }
}
