// Stand-in for the chat service (see ChatServer.cs): the in-memory records it keeps. Everything
// here is read and changed only while holding ChatServer.Sync.
namespace Fendelix.Server;

/// <summary>A registered user.</summary>
sealed class Account
{
    public string Node;
    public string Jid;
    public string Username;
    public string Email;
    /// <summary>Lowercase SHA-1 hex of the password, as the client sends it and puts in &lt;k p&gt;.</summary>
    public string PasswordHash;
    public string First = "";
    public string Last = "";
    public string DeviceId;
    public string PushToken;
    public bool PushPreview = true;
    /// <summary>Digits only; from the &lt;my&gt; part of an address-book upload.</summary>
    public string Phone;

    public byte[] Picture;
    /// <summary>When the picture last changed; 0 = no picture.</summary>
    public long PictureTs;
    /// <summary>When something others see of this user (names, picture) last changed.</summary>
    public long ProfileTs;

    /// <summary>This user's view of other users, keyed by their jid.</summary>
    public readonly Dictionary<string, Relation> Relations = new();
    /// <summary>This user's memberships, keyed by group jid.</summary>
    public readonly Dictionary<string, Membership> Groups = new();

    /// <summary>Ids of stanzas this user already sent, so a resend after a reconnect is not routed twice.</summary>
    public readonly HashSet<string> SeenStanzaIds = new();
    /// <summary>Stanzas waiting for this user to connect, oldest first.</summary>
    public readonly List<Delivery> Offline = new();

    /// <summary>Users found in this user's uploaded address book.</summary>
    public readonly HashSet<string> AddressBookMatches = new();
    public bool MatchingOptOut;

    public string DisplayName
    {
        get
        {
            var name = (First + " " + Last).Trim();
            return name.Length > 0 ? name : Username;
        }
    }
}

/// <summary>One user's relation to another: friend (in the roster), blocked, with the time of the last change.</summary>
sealed class Relation
{
    public bool Friend;
    public bool Blocked;
    public long Ts;
}

sealed class Group
{
    public string Jid;
    /// <summary>Null when the group has no name.</summary>
    public string Name;
    public string Creator;
    public readonly List<string> Members = new();
    /// <summary>When the name or the member list last changed.</summary>
    public long Ts;
}

/// <summary>A user's membership of a group; kept after leaving, so a later roster can say &lt;remove-group&gt;.</summary>
sealed class Membership
{
    public bool Member;
    /// <summary>The user was put into the group by someone else and has not acknowledged it yet.</summary>
    public bool AckNeeded;
    public long Ts;
}

/// <summary>A stanza on its way to one user.</summary>
sealed class Delivery
{
    public string Id;
    public string Xml;
    /// <summary>The client answers it with a QoS ack (its fendelix tag asks for one); kept until then.</summary>
    public bool NeedsAck;
    /// <summary>The client acknowledged it (on any of the user's connections).</summary>
    public bool Acked;
    /// <summary>Dropped rather than stored when the user is away (typing notices).</summary>
    public bool LiveOnly;
    /// <summary>Who gets a "delivered" receipt once this is handed to the user; cleared once sent.</summary>
    public string ReceiptTo;
    /// <summary>The group of a group message, carried in its receipt.</summary>
    public string ReceiptGroup;
}
