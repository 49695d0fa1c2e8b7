// Stand-in for the phone's System.IO.IsolatedStorage.IsolatedStorageException: what the store
// raises when a file operation is not permitted (see IsolatedStorageFile, IsolatedStorageFileStream).
using System;

namespace System.IO.IsolatedStorage
{
    public class IsolatedStorageException : Exception
    {
        public IsolatedStorageException(string message)
            : base(message)
        {
        }
    }
}
