/*
 * Writes timestamped, level-tagged lines to hourly text files under logging\ in the application's
 * isolated storage. It can also print a saved file to the debug output or open an email holding
 * the file's tail. The static constructor builds one root logger, Base, which Open hands out, and
 * Get makes prefixed child loggers that share the root's lock and its level. Every logger writes
 * through one static stream, so a line from any logger may reopen or empty the file for all of
 * them.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;
using System.Windows;
using Fendelix.Phone.Core;
using Microsoft.Phone.Tasks;

namespace Fendelix.Phone.Platform
{
    public class Wp7Logger : ILogger
    {
        /// <summary>
        /// A child reads the root's level, and setting Level on a child changes the root, and so
        /// every logger derived from it.
        /// </summary>
        public DebugLevel Level { get { return m_Parent == null ? m_Level : m_Parent.Level; }
            set {
                if (m_Parent != null)
                    m_Parent.Level = value;
                m_Level = value;
            } }

        public String Prefix { get; private set; }
        /// <summary>
        /// Indexed by the numeric value of DebugLevel, so the enum's order must match these
        /// entries, from Off at 0 through Verbose at 5.
        /// </summary>
        private String[] LEVEL_STRINGS = new[] {"Off", "Error", "Warn", "Info", "Debug", "Verbose"};

        private const String LOG_FORMAT = "{0:HH:mm:ss.fff} {1}/{2}\t: {3}";
        /// <summary>
        /// 102400 bytes. The size is checked before each write, so a file can exceed this by the
        /// length of one line before it is emptied.
        /// </summary>
        private const int MAX_SIZE = 1024 * 100;
        private String m_LoggerFile;
        private Wp7Logger m_Parent;
        public DateTime m_Started;
        private bool m_Stopped;
        private readonly object m_LoggerLockObject = new object();
        private DebugLevel m_Level;
        protected static IsolatedStorageFile store;
        protected static FileStream stream;
        protected static string lastFilename = null;
        
        public static Wp7Logger Base { get; private set; }

        protected Wp7Logger(String prefix, Wp7Logger clone)
        {
            // Sharing the parent's lock object makes writes from the root and its children take
            // turns on the shared static stream.
            m_LoggerLockObject = clone.m_LoggerLockObject;
            m_Parent = clone;
            Prefix = prefix;
        }

        public static ILogger Open()
        {
            return Base;
        }

        protected Wp7Logger(String filename)
        {
            Prefix = "All";
            Level = DebugLevel.Verbose;
        }

        public void Close()
        {
            // Only this logger is marked stopped, but the shared stream is closed. The next write
            // from any other logger opens the current hour's file again.
            lock (m_LoggerLockObject)
            {
                m_Stopped = true;
                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                    lastFilename = null;
                }
            }
        }

        public static string[] AllLogFiles()
        {
            var fs = new Wp7FileSystem();
            return fs.ListDirectoryContents("logging\\");
        }

        private static string MakeLogFilename()
        {
            // The number is the count of whole hours elapsed since DateTime.MinValue, so it rises
            // by one each hour and a new file is used. For example, names made at 10:59 and at
            // 11:00 differ by one.
            return string.Format("logging\\wp7logger-{0}.txt", (long)(DateTime.Now - DateTime.MinValue).TotalHours);
        }

        public void PrintLog(String name)
        {
            var fs = new Wp7FileSystem();
            var fileName = string.Format("logging\\{0}", name);
            if (!fs.FileExists(fileName))
                return;

            // Copies each line of the file to the debug output. A name that does not exist under
            // logging\ is ignored.
            fs.ReadFromFile(fileName, stream =>
                                          {
                                              var reader = new StreamReader(stream);
                                              var line = "";
                                              do
                                              {
                                                  line = reader.ReadLine();
                                                  if (line != null)
                                                      System.Diagnostics.Debug.WriteLine(line);
                                              } while (line != null);
                                          });
        }

        public void SendLog(String name)
        {
            var emailer = new EmailComposeTask();
            var fs = new Wp7FileSystem();
            var fileName = string.Format("logging\\{0}", name);
            if (!fs.FileExists(fileName))
                return;

            fs.ReadFromFile(fileName, stream => { 
                                               // Only the last 10240 bytes are mailed: a 30000-byte
                                               // file is read from offset 19760, and a 5000-byte
                                               // file from 0. The body can therefore begin partway
                                               // through a line.
                                               stream.Seek(Math.Max(0, stream.Length - 10240), SeekOrigin.Begin);
                                               var reader = new StreamReader(stream);
                                               emailer.Body = reader.ReadToEnd(); 
                                           });
            emailer.Subject = string.Format("WP7 Log: {0}", name);
            // Exceptions from showing the email task are swallowed, so the call returns without
            // any sign of failure.
            try
            {
                emailer.Show();
            }
            catch
            {
            }
        }

        static Wp7Logger()
        {
            store = IsolatedStorageFile.GetUserStoreForApplication();
            var logName = "";
            Base = new Wp7Logger(logName);
        }

        public ILogger Get(string prefix)
        {
            // A child of a child is attached to the root rather than to its direct parent, so a
            // parent is always the root itself.
            return new Wp7Logger(prefix, m_Parent == null ? this : m_Parent);
        }

        public void Error(string format, params object[] args) { if (Level >= DebugLevel.Error) WriteToLogger(DebugLevel.Error, string.Format(format, args)); }
        public void Warn(string format, params object[] args) { if (Level >= DebugLevel.Warn) WriteToLogger(DebugLevel.Warn, string.Format(format, args)); }
        public void Info(string format, params object[] args) { if (Level >= DebugLevel.Info) WriteToLogger(DebugLevel.Info, string.Format(format, args)); }
        public void Debug(string format, params object[] args) { if (Level >= DebugLevel.Debug) WriteToLogger(DebugLevel.Debug, string.Format(format, args)); }
        public void Verbose(string format, params object[] args) { if (Level >= DebugLevel.Verbose) WriteToLogger(DebugLevel.Verbose, string.Format(format, args)); }
        public void Exception(string message, Exception ex) { if (Level >= DebugLevel.Error) WriteToLogger(DebugLevel.Error, message + ": " + ex); }
        public void Error(string message)
        {
            if (Level >= DebugLevel.Error)
                WriteToLogger(DebugLevel.Error, message);
        }

        public void Warn(string message)
        {
            if (Level >= DebugLevel.Warn)
                WriteToLogger(DebugLevel.Warn, message);
        }

        public void Info(string message)
        {
            if (Level >= DebugLevel.Info)
                WriteToLogger(DebugLevel.Info, message);
        }

        public void Debug(string message)
        {
            if (Level >= DebugLevel.Debug)
                WriteToLogger(DebugLevel.Debug, message);
        }

        public void Verbose(string message)
        {
            if (Level >= DebugLevel.Verbose)
                WriteToLogger(DebugLevel.Verbose, message);
        }

        /// <summary>
        /// Appends one line to the current hour's file under logging\ in the store, opening that
        /// file when the hour changes. A file that has reached MAX_SIZE starts over, so it keeps the
        /// latest lines. A closed logger writes nothing.
        /// </summary>
        protected virtual void WriteToLogger(DebugLevel level, string message)
        {
            lock (m_LoggerLockObject)
            {
                if (m_Stopped)
                    return;

                var filename = MakeLogFilename();
                // A stream is opened on the first write and whenever the hour's file name changes.
                // The old stream is closed first, and the directory is created before opening.
                if (stream == null || filename != lastFilename)
                {
                    if (stream != null)
                        stream.Close();
                    store.CreateDirectory("logging");
                    stream = new IsolatedStorageFileStream(filename, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite, store);
                    // Seeking to the end means an existing file for the same hour is appended to
                    // rather than overwritten.
                    stream.Seek(0, SeekOrigin.End);
                    lastFilename = filename;
                }

                if (stream.Length >= MAX_SIZE)
                    stream.SetLength(0);

                // Each line is UTF-8 encoded with a trailing newline, and the stream is flushed
                // after every line.
                var bytes = Encoding.UTF8.GetBytes(string.Format(LOG_FORMAT, DateTime.Now, LEVEL_STRINGS[(int)level], Prefix, message) + Environment.NewLine);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }
    }
}
