// Stand-in for the phone's System.IO.IsolatedStorage.IsolatedStorageFileStream: a FileStream on a
// file of the app's store (see IsolatedStorageFile for where the store lives on this machine).
// As on the phone, a missing file (for a mode that needs one) or a missing directory raises
// IsolatedStorageException rather than an IOException. The store knows which files a stream holds
// open, since the phone refuses to delete those (IsolatedStorageFile.DeleteFile).
using System;
using System.Collections.Generic;
using System.IO;

namespace System.IO.IsolatedStorage
{
    public class IsolatedStorageFileStream : FileStream
    {
        public IsolatedStorageFileStream(string path, FileMode mode, FileAccess access, FileShare share, IsolatedStorageFile isf)
            : base(Check(isf.MapPath(path), mode), mode, access, share)
        {
            lock (s_Open)
            {
                int count;
                s_Open.TryGetValue(Name, out count);
                s_Open[Name] = count + 1;
                m_Registered = true;
            }
        }

        private static readonly Dictionary<string, int> s_Open = new Dictionary<string, int>();
        private bool m_Registered;

        internal static bool IsOpen(string full)
        {
            lock (s_Open)
            {
                return s_Open.ContainsKey(full);
            }
        }

        protected override void Dispose(bool disposing)
        {
            lock (s_Open)
            {
                if (m_Registered && --s_Open[Name] == 0)
                {
                    s_Open.Remove(Name);
                }
                m_Registered = false;
            }
            base.Dispose(disposing);
        }

        private static string Check(string full, FileMode mode)
        {
            bool needsFile = mode == FileMode.Open || mode == FileMode.Truncate;
            if ((needsFile && !File.Exists(full)) || !Directory.Exists(Path.GetDirectoryName(full)))
            {
                throw new IsolatedStorageException("Operation not permitted on IsolatedStorageFileStream.");
            }
            return full;
        }
    }
}
