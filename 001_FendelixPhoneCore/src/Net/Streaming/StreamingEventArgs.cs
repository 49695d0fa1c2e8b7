using System;

namespace Fendelix.Phone.Core.Net.Streaming
{
    /// <summary>
    /// Contains the arguments that are sent with state change events
    /// </summary>
    public class StreamingEventArgs : EventArgs
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the StreamingEventArgs class
        /// </summary>
        public StreamingEventArgs(StreamState st, Exception ex)
        {
            Exception = ex;
            State = st;
        }

        /// <summary>
        /// Exception is left null with this overload. Both properties can still be changed after
        /// construction.
        /// </summary>
        public StreamingEventArgs(StreamState st)
            : this(st, null)
        {

        }

        #endregion Constructors

        #region Public Properties

        public Exception Exception { get; set; }

        public StreamState State { get; set; }

        #endregion Public Properties
    }
}
