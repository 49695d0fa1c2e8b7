using System;

namespace Fendelix.Phone.Core.Net
{
    /// <summary>
    /// The server no longer accepts this client version. Message is the text to show the user and
    /// Link is where an update can be found.
    /// </summary>
    public class BadVersionException : InvalidOperationException
    {
        private readonly string m_Link;
        public string Link
        {
            get
            {
                return m_Link;
            }
        }

        public BadVersionException(string message, string link)
            : base(message)
        {
            m_Link = link;
        }
    }
}
