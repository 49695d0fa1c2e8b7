/*
 * Event data carrying a new state string and the local time, taken from DateTime.Now, at which the
 * args object was created.
 */
using System;
using Fendelix.Phone.Core.Storage;

namespace Fendelix.Phone.Core.Stanzas
{
    public class StateChangedEventArgs : EventArgs
    {
        public readonly string NewState;
        public readonly DateTime Timestamp;

        public StateChangedEventArgs(string newstate)
        {
            NewState = newstate;
            Timestamp = DateTime.Now;
        }
    }
}
