/*
 * Logging severity levels and the logger contract. Levels rise from Off, value 0, to Verbose,
 * value 5. Each severity has a plain and a format-string overload, and Get returns a logger for a
 * given prefix.
 */
using System;

namespace Fendelix.Phone.Core
{
    public enum DebugLevel
    {
        Off,
        Error,
        Warn,
        Info,
        Debug,
        Verbose
    }

    public interface ILogger
    {
        DebugLevel Level { get; set; }

        string Prefix { get; }

        ILogger Get(string prefix);

        void Exception(string message, Exception ex);

        void Error(string message);

        void Error(string format, params object[] args);

        void Warn(string message);

        void Warn(string format, params object[] args);

        void Info(string message);

        void Info(string format, params object[] args);

        void Debug(string message);

        void Debug(string format, params object[] args);

        void Verbose(string message);

        void Verbose(string format, params object[] args);
    }
}
