/*
 * Event argument types that each carry a contact and the new friend or block state. A handler can
 * learn from one object both who changed and in which direction. Both fields are set once in the
 * constructor.
 */
using System;

using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.Core
{
    public class FriendStatusEventArgs : EventArgs 
    {
        public readonly Contact ContactChanged;     
        public readonly bool FriendAdded;
        public FriendStatusEventArgs(Contact contact, bool friendAdded)
        {
            this.ContactChanged = contact;
            this.FriendAdded = friendAdded;
        }
    }
    public class BlockStatusEventArgs : EventArgs
    {
        public readonly Contact ContactChanged;
        public readonly bool Blocked;
        public BlockStatusEventArgs(Contact contact, bool blocked)
        {
            this.ContactChanged = contact;
            this.Blocked = blocked;
        }
    }
}
