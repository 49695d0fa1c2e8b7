/*
 * Static wrappers around the application's isolated store. Each one opens the user store per call,
 * disposes it afterwards, logs exceptions through Wp7Logger and turns a failure into false or a
 * no-op instead of throwing. Callers pass WriteToFile or ReadFromFile a delegate that uses the
 * open stream, and the return value tells whether the delegate ran without an exception.
 * ClearDirectory recurses through subdirectories, and EnsureDirectoryExists combines
 * DirectoryExists with CreateDirectory.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using Fendelix.Phone.Platform;

namespace Fendelix.Phone.ViewModel
{
    public class StorageHelper
    {
        /// <summary>
        /// Returns false both when the file is absent and when the store throws, so a caller cannot
        /// tell the two cases apart.
        /// </summary>
        public static bool FileExists(string filename)
        {
            try
            {
                using (var file = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (file.FileExists(filename))
                    {
                        return true;
                    }
                }
            }
            catch(Exception ex)
            {
                Fendelix.Phone.Platform.Wp7Logger.Base.Exception("FileExists", ex);
            }

            return false;
        }

        /// <summary>
        /// Deletes files only. The recursion empties each subdirectory but leaves the folder tree
        /// in place. A null or empty directory means the store root.
        /// </summary>
        public static void ClearDirectory(string directory)
        {
            try
            {
                using (var file = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Example: "logs" gives the filter "logs\*". That lists the names inside logs
                    // without the prefix, so the prefix is added back with Path.Combine before
                    // each delete.
                    var targetedFilter = directory + "\\" + "*";

                    if (string.IsNullOrEmpty(directory))
                        targetedFilter = "*";

                    var files = file.GetFileNames(targetedFilter);
                    var directories = file.GetDirectoryNames(targetedFilter);

                    foreach (var f in files)
                    {
                        // Each delete has its own try, so one locked or failing file is logged and
                        // the remaining files are still removed.
                        try
                        {
                            file.DeleteFile(string.IsNullOrEmpty(directory) ? f : Path.Combine(directory, f));
                        }
                        catch (Exception ex)
                        {
                            Fendelix.Phone.Platform.Wp7Logger.Base.Exception("ClearDirectory", ex);
                        }
                    }

                    foreach (var d in directories)
                    {
                        // At the root, Path.Combine is skipped (as for the files above) so a child
                        // path like "logs" stays relative to the store.
                        ClearDirectory(string.IsNullOrEmpty(directory) ? d : Path.Combine(directory, d));
                    }
                }
            }
            catch (Exception ex)
            {
                Fendelix.Phone.Platform.Wp7Logger.Base.Exception("ClearDirectory", ex);
            }
        }

        public static void EnsureDirectoryExists(string directory)
        {
            // DirectoryExists also returns false when the store throws, and in that case a create
            // is attempted anyway.
            if (!DirectoryExists(directory))
            {
                CreateDirectory(directory);
            }
        }

        public static void CreateDirectory(string directory)
        {
            try
            {
                using (var file = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    file.CreateDirectory(directory);
                }
            }
            catch (Exception ex)
            {
                Fendelix.Phone.Platform.Wp7Logger.Base.Exception("ClearDirectory", ex);
            }
        }

        public static bool DirectoryExists(string directory)
        {
            try
            {
                using (var file = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (file.DirectoryExists(directory))
                    {
                        return true;
                    }
                }
            }
            catch(Exception ex)
            {
                Fendelix.Phone.Platform.Wp7Logger.Base.Exception("DirectoryExists", ex);
            }

            return false;
        }

        public static string SanitizeFilename(string filename)
        {
            filename = filename.Replace("@", "_");
            return filename;
        }

        public static void TouchFile(string filename)
        {
            // WriteToFile opens with FileMode.Create, so touching an existing file truncates it to
            // zero length.
            WriteToFile(filename, (stream) => { stream.Flush(); });
        }

        public static bool WriteToFile(string filename, Action<Stream> streamWriter)
        {
            try
            {
                using (var file = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // FileMode.Create creates the file or truncates it, and FileShare.Read lets
                    // other readers open the file while it is being written.
                    using (var output = new IsolatedStorageFileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, file))
                    {
                        try
                        {
                            streamWriter(output);
                            return true;
                        } catch(IOException ex)
                        {
                            Fendelix.Phone.Platform.Wp7Logger.Base.Exception("WriteToFile", ex);
                            return false;
                        }
                        finally
                        {
                            output.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Fendelix.Phone.Platform.Wp7Logger.Base.Exception("WriteToFile", ex);
                return false;
            }
        }

        public static bool ReadFromFile(string filename, Action<Stream> streamReader)
        {
            try
            {
                using (var file = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // A missing file returns false without logging, unlike other failures.
                    if (!file.FileExists(filename))
                        return false;

                    using (var input = new IsolatedStorageFileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, file))
                    {
                        try
                        {
                            streamReader(input);
                            return true;
                        } catch(IOException ex)
                        {
                            Fendelix.Phone.Platform.Wp7Logger.Base.Exception("ReadFromFile", ex);
                            return false;
                        }
                        finally
                        {
                            input.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Fendelix.Phone.Platform.Wp7Logger.Base.Exception("ReadFromFile", ex);
                return false;
            }
        }
    }
}
