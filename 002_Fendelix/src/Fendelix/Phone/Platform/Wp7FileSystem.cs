/*
 * Wraps the phone's per-application isolated storage behind IFileSystem, so callers work with
 * backslash-separated relative paths instead of store handles. Every method opens its own store
 * handle and disposes it before returning, so nothing is shared between calls. Most failures are
 * logged and turned into a neutral result (0, false, an empty array, or no action) rather than
 * thrown. The one exception is CreateAllSubdirectoriesForFile, which throws for a path with no
 * usable backslash. Copying, touching and all stream work go through WriteToFile and ReadFromFile,
 * which open the stream and hand it to a caller-supplied delegate.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Storage;

namespace Fendelix.Phone.Platform
{
    /// <summary>
    /// The class has no fields, so one instance can be shared freely; all state lives in the
    /// isolated store itself.
    /// </summary>
    public class Wp7FileSystem : IFileSystem
    {
        /// <summary>
        /// Returns 0 for a missing file, for an empty file, and for any failure, so a caller cannot
        /// tell these cases apart from the result alone.
        /// </summary>
        public long GetFileSize(string filepath)
        {
            try
            {
                using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!isoStore.FileExists(filepath))
                    {
                        return 0;
                    }

                    // FileShare.ReadWrite lets the length be read even while another stream, such
                    // as one from WriteToFile, still has the file open.
                    using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, isoStore))
                    {
                        try
                        {
                            return stream.Length;
                        }
                        catch (IOException ex)
                        {
                            Wp7Logger.Base.Exception("GetFileSize", ex);
                        }
                        finally
                        {
                            stream.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Wp7Logger.Base.Exception("GetFileSize", ex);
            }

            return 0;
        }

        /// <summary>
        /// The path is expected to end in a file name or a trailing backslash, since everything
        /// after the last backslash is ignored. For "a\b\c.txt" it first checks "a\b". If that is
        /// missing, it recurses with "a\", which checks and creates "a", and then creates "a\b" on
        /// the way back out.
        /// </summary>
        public void CreateAllSubdirectoriesForFile(string filepath)
        {
            // Is this directory already created? If so, don't need to continue.
            if (DirectoryExists(filepath))
            {
                return;
            }

            // lastSlash marks the end of the directory part; the parent directory ends at the
            // previous backslash, found below in parentSlash.
            int lastSlash = filepath.LastIndexOf('\\');
            
            // Create directories recursively
            if (lastSlash > 0)
            {
                int parentSlash = filepath.Substring(0, lastSlash).LastIndexOf('\\');
                // A parentSlash of -1 (as for "a\c.txt") means the directory is top level and the
                // recursion stops. A parentSlash of 0 (a leading backslash) is also treated as the
                // top.
                if (parentSlash > 0)
                {
                    // Create directories recursively
                    CreateAllSubdirectoriesForFile(filepath.Substring(0, parentSlash + 1));
                }
            }
            else
            {
                // This throw is outside the try, so it reaches the caller. It happens for a bare
                // name such as "c.txt", or a path whose only backslash is at index 0.
                throw new Exception("Invalid filepath: " + filepath);
            }

            try
            {
                using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // By the time this runs, the recursive call has already created every parent,
                    // so this creates only the last directory level.
                    isoStore.CreateDirectory(filepath.Substring(0, lastSlash));
                }
            }
            catch (Exception ex)
            {
                if (Wp7Logger.Base != null)
                {
                    Wp7Logger.Base.Exception("CreateAllSubdirectoriesForFile", ex);
                }
            }
        }

        /// <summary>
        /// A failed delete, for example of a missing file, is only logged; the caller is not told.
        /// </summary>
        public void DeleteFile(string filepath)
        {
            try
            {
                using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    isoStore.DeleteFile(filepath);
                }
            }
            catch (Exception ex)
            {
                if (Wp7Logger.Base != null)
                {
                    Wp7Logger.Base.Exception("DeleteFile", ex);
                }
            }
        }

        /// <summary>
        /// Returns the directory names directly under dirpath, without the dirpath prefix, or an
        /// empty array if the lookup throws. A null or empty dirpath lists the store root.
        /// </summary>
        public string[] ListSubdirectories(string dirpath)
        {
            try
            {
                using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // The wildcard pattern "dirpath\*" matches every entry inside dirpath; it is
                    // replaced by a plain "*" for the root.
                    string searchstring = dirpath + "\\*";
                    if (string.IsNullOrEmpty(dirpath))
                    {
                        searchstring = "*";
                    }

                    return isoStore.GetDirectoryNames(searchstring);
                }
            }
            catch (Exception ex)
            {
                if (Wp7Logger.Base != null)
                {
                    Wp7Logger.Base.Exception("ClearDirectory", ex);
                }
            }

            return new string[0];
        }

        /// <summary>
        /// Like ListSubdirectories, but returns file names only, relative to dirpath, with an empty
        /// array on any failure.
        /// </summary>
        public string[] ListDirectoryContents(string dirpath)
        {
            try
            {
                using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    string searchstring = dirpath + "\\*";
                    if (string.IsNullOrEmpty(dirpath))
                    {
                        searchstring = "*";
                    }

                    return isoStore.GetFileNames(searchstring);
                }
            }
            catch (Exception ex)
            {
                if (Wp7Logger.Base != null)
                {
                    Wp7Logger.Base.Exception("ClearDirectory", ex);
                }
            }

            return new string[0];
        }

        /// <summary>
        /// Streams the source into the destination in 1 KB chunks through the nested ReadFromFile
        /// and WriteToFile callbacks. If the source is missing, ReadFromFile returns before the
        /// inner call, so the destination is not created or truncated. Both boolean results are
        /// discarded, so a failed copy is silent apart from the log.
        /// </summary>
        public void CopyFile(string from, string to)
        {
            ReadFromFile(from, (readStream) =>
            {
                WriteToFile(to, (writeStream) =>
                {
                    // Write the data 
                    byte[] buffer = new byte[1024];
                    // Read returns 0 at end of stream. A short read writes only bytesRead bytes,
                    // so the final partial chunk is copied exactly.
                    while (true)
                    {
                        int bytesRead = readStream.Read(buffer, 0, buffer.Length);
                        if (bytesRead <= 0)
                        {
                            break;
                        }

                        writeStream.Write(buffer, 0, bytesRead);
                    }
                });
            });
        }

        /// <summary>
        /// Deletes every file under dirpath, at every depth, by recursing into each subdirectory.
        /// The directories themselves are never deleted, so the tree structure remains. An empty
        /// dirpath clears the whole store.
        /// </summary>
        public void ClearDirectory(string dirpath)
        {
            try
            {
                using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    string searchstring = dirpath + "\\*";
                    if (string.IsNullOrEmpty(dirpath))
                    {
                        searchstring = "*";
                    }

                    // Both lookups run before any deletion. A lookup that throws leaves its array
                    // null, and that group is skipped instead of aborting the other.
                    string[] files = null;
                    try
                    {
                        files = isoStore.GetFileNames(searchstring);
                    }
                    catch 
                    {
                        
                    }

                    string[] subdirs = null;
                    try
                    {
                        subdirs = isoStore.GetDirectoryNames(searchstring);
                    }
                    catch 
                    {
                    }


                    if (files != null)
                    {
                        foreach (string file in files)
                        {
                            try
                            {
                                // The store returns bare names, so the directory has to be
                                // prepended again; with an empty dirpath, Path.Combine leaves the
                                // name unchanged.
                                isoStore.DeleteFile(Path.Combine(dirpath, file));
                            }
                            catch (Exception ex)
                            {
                                if (Wp7Logger.Base != null)
                                {
                                    Wp7Logger.Base.Exception("ClearDirectory", ex);
                                }
                            }
                        }
                    }

                    if (subdirs != null)
                    {
                        foreach (string subdir in subdirs)
                        {
                            try
                            {
                                // Each recursive call opens its own store handle while this one is
                                // still open. A failure in one subdirectory is logged and does not
                                // stop the remaining ones.
                                ClearDirectory(Path.Combine(dirpath, subdir));
                            }
                            catch (Exception ex)
                            {
                                if (Wp7Logger.Base != null)
                                {
                                    Wp7Logger.Base.Exception("ClearDirectory", ex);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (Wp7Logger.Base != null)
                {
                    Wp7Logger.Base.Exception("ClearDirectory", ex);
                }
            }
        }

        /// <summary>
        /// Checks the directory part of the path, meaning everything before the last backslash, not
        /// the full string. "a\b\c.txt" and "a\b\" both test "a\b", while "a\b" tests only "a".
        /// </summary>
        public bool DirectoryExists(string filepath)
        {
            int lastSlash = filepath.LastIndexOf('\\');
            // A path with no backslash, or with one only at index 0, has no directory part here
            // and reports false without touching the store.
            if (lastSlash <= 0)
            {
                return false;
            }

            string dirpath = filepath.Substring(0, lastSlash);

            try
            {
                using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (isoStore.DirectoryExists(dirpath))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (Wp7Logger.Base != null)
                {
                    Wp7Logger.Base.Exception("DirectoryExists", ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false both when the file is absent and when the check throws.
        /// </summary>
        public bool FileExists(string filepath)
        {
            try
            {
                using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (isoStore.FileExists(filepath))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (Wp7Logger.Base != null)
                {
                    Wp7Logger.Base.Exception("FileExists", ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Because WriteToFile opens with FileMode.Create, an existing file is emptied to zero
        /// length, and a missing one is created, provided its directory exists.
        /// </summary>
        public void TouchFile(string filepath)
        {
            // Just open a writable stream and immediately close it.
            WriteToFile(filepath, (stream) => {
                // Flush it!
                stream.Flush();
            });
        }

        /// <summary>
        /// Opens filepath for writing and passes the stream to writer. Returns true only if writer
        /// completes. An IOException from writer is logged and gives false. Any other exception,
        /// including a missing directory when the stream is created, reaches the outer catch and
        /// also gives false.
        /// </summary>
        public bool WriteToFile(string filepath, Action<Stream> writer)
        {
            try
            {
                using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // FileMode.Create truncates an existing file, so writer always starts from an
                    // empty file. FileShare.Read still lets ReadFromFile or GetFileSize open it
                    // while the write is in progress.
                    using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(filepath, FileMode.Create, FileAccess.Write, FileShare.Read, isoStore))
                    {
                        try
                        {
                            writer(stream);
                            return true;
                        }
                        catch (IOException ex)
                        {
                            if (Wp7Logger.Base != null)
                            {
                                Wp7Logger.Base.Exception("WriteToFile", ex);
                            }
                        }
                        finally
                        {
                            stream.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Wp7Logger.Base.Exception("WriteToFile", ex);
            }

            return false;
        }

        /// <summary>
        /// Opens an existing file read-only and passes the stream to reader. Returns false without
        /// calling reader when the file is missing, and false when reader or the open throws.
        /// Returns true once reader finishes.
        /// </summary>
        public bool ReadFromFile(string filepath, Action<Stream> reader)
        {
            try
            {
                using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!isoStore.FileExists(filepath))
                    {
                        return false;
                    }
                    
                    using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, isoStore))
                    {
                        try
                        {
                            reader(stream);
                            return true;
                        }
                        catch (IOException ex)
                        {
                            Wp7Logger.Base.Exception("ReadFromFile", ex);
                        }
                        finally
                        {
                            stream.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Wp7Logger.Base.Exception("ReadFromFile", ex);
            }

            return false;
        }
    }
}
