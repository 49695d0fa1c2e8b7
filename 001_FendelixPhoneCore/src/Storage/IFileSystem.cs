/*
 * Declares file and directory operations, where reads and writes lend a Stream to a caller's
 * callback and report success as a bool.
 */
using System;
using System.IO;

namespace Fendelix.Phone.Core.Storage
{
    public interface IFileSystem
    {
        void CreateAllSubdirectoriesForFile(string filepath);
        void ClearDirectory(string dirpath);
        string[] ListDirectoryContents(string dirpath);
        bool DirectoryExists(string filepath);
        bool FileExists(string filepath);
        long GetFileSize(string filepath);
        void TouchFile(string filepath);
        /// <summary>
        /// The Stream reaches callers only as the writer's argument, never as a return value.
        /// </summary>
        bool WriteToFile(string filepath, Action<Stream> writer);
        bool ReadFromFile(string filepath, Action<Stream> reader);
        void CopyFile(string from, string to);
        void DeleteFile(string filepath);
    }
}
