// Stand-in for the phone's System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings:
// the app's key/value settings, kept in the file "__ApplicationSettings" at the root of the app's
// store (IsolatedStorageFile.RootFolder), as on the phone. Values keep their types (string, bool,
// int, long, DateTime, enums, ...): the file is JSON, one entry per key with the value's type name.
//
// The phone writes the settings file when the app closes. Here there is no app close to wait for,
// so every change is written at once; Save() writes too.
// Knob for tests: IsolatedStorageSettings.Restart() does to ApplicationSettings what closing and
// restarting the app does: save, then read the settings back from the store's file. The instance
// stays the same one (callers keep it in static fields); it reads and writes the values of the
// current store (IsolatedStorageFile.RootFolder), each store's read from its file on first use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private const string FILE_NAME = "__ApplicationSettings";
        private static readonly object s_Lock = new object();
        private static IsolatedStorageSettings s_ApplicationSettings;

        private readonly Dictionary<string, Dictionary<string, object>> m_ValuesByRoot = new Dictionary<string, Dictionary<string, object>>();

        private string m_Root
        {
            get { return IsolatedStorageFile.RootFolder; }
        }

        private Dictionary<string, object> m_Values
        {
            get
            {
                Dictionary<string, object> values;
                if (!m_ValuesByRoot.TryGetValue(m_Root, out values))
                {
                    values = Load();
                }
                return values;
            }
        }

        private IsolatedStorageSettings()
        {
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (s_Lock)
                {
                    if (s_ApplicationSettings == null)
                    {
                        s_ApplicationSettings = new IsolatedStorageSettings();
                    }
                    return s_ApplicationSettings;
                }
            }
        }

        /// <summary>Test knob: app close (save) and restart (read the file back).</summary>
        public static void Restart()
        {
            lock (s_Lock)
            {
                ApplicationSettings.Save();
                s_ApplicationSettings.Load();
            }
        }

        public bool Contains(string key)
        {
            lock (s_Lock)
            {
                return m_Values.ContainsKey(key);
            }
        }

        /// <summary>Reading a key that is not there throws KeyNotFoundException, as on the phone.</summary>
        public object this[string key]
        {
            get
            {
                lock (s_Lock)
                {
                    return m_Values[key];
                }
            }
            set
            {
                lock (s_Lock)
                {
                    m_Values[key] = value;
                    Save();
                }
            }
        }

        public bool Remove(string key)
        {
            lock (s_Lock)
            {
                bool removed = m_Values.Remove(key);
                if (removed)
                {
                    Save();
                }
                return removed;
            }
        }

        public void Save()
        {
            lock (s_Lock)
            {
                var file = new JsonObject();
                foreach (var pair in m_Values)
                {
                    var entry = new JsonObject();
                    if (pair.Value != null)
                    {
                        Type type = pair.Value.GetType();
                        entry["Type"] = type.FullName + ", " + type.Assembly.GetName().Name;
                        entry["Value"] = JsonSerializer.SerializeToNode(pair.Value, type);
                    }
                    file[pair.Key] = entry;
                }
                Directory.CreateDirectory(m_Root);
                string path = Path.Combine(m_Root, FILE_NAME);
                File.WriteAllText(path + ".tmp", file.ToJsonString());
                File.Move(path + ".tmp", path, true);
            }
        }

        private Dictionary<string, object> Load()
        {
            var values = m_ValuesByRoot[m_Root] = new Dictionary<string, object>();
            string path = Path.Combine(m_Root, FILE_NAME);
            if (!File.Exists(path))
            {
                return values;
            }
            var file = JsonNode.Parse(File.ReadAllText(path)).AsObject();
            foreach (var pair in file)
            {
                var entry = pair.Value.AsObject();
                object value = null;
                if (entry.ContainsKey("Type"))
                {
                    Type type = Type.GetType((string)entry["Type"], true);
                    value = entry["Value"].Deserialize(type);
                }
                values[pair.Key] = value;
            }
            return values;
        }
    }
}
