// Stand-in for the phone's System.IO.IsolatedStorage.IsolatedStorageFileStream: a FileStream on a
// file of the app's store (see IsolatedStorageFile for where the store lives on this machine).
// As on the phone, a missing file (for a mode that needs one) or a missing directory raises
// IsolatedStorageException rather than an IOException.
using System;
using System.IO;

namespace System.IO.IsolatedStorage
{
    public class IsolatedStorageFileStream : FileStream
    {
        public IsolatedStorageFileStream(string path, FileMode mode, FileAccess access, FileShare share, IsolatedStorageFile isf)
            : base(Check(isf.MapPath(path), mode), mode, access, share)
        {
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
