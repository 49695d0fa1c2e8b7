// Stand-in for the chat service (see ChatServer.cs): roster, contact lookup, friends, blocking,
// suggestions and address-book matching (protocol.md §2.5-2.10, §2.13).
using System.Xml.Linq;

namespace Fendelix.Server;

public sealed partial class ChatServer
{
    /// <summary>A contact item as XmppCommon.ParseContact reads it; jid, username and display-name are required.</summary>
    El ContactItem(Account other, bool blocked)
    {
        var item = new El("item").A("jid", other.Jid)
            .Add(new El("username").Text(other.Username))
            .Add(new El("display-name").Text(other.DisplayName));
        if (other.Picture != null)
            item.Add(new El("pic").A("ts", other.PictureTs.ToString()).Text(PictureBase(other)));
        if (blocked) item.Add(new El("blocked"));
        return item;
    }

    /// <summary>
    /// A group as XmppCommon.ParseGroup reads it, for the member <paramref name="forJid"/>: its
    /// &lt;m&gt; are the other members (the client shows a group left with no others as "Just You"
    /// and leaves it after a full roster).
    /// </summary>
    static El GroupItem(Group g, bool ackNeeded, string forJid)
    {
        var el = new El("g").A("jid", g.Jid).A("ack-needed", ackNeeded ? "1" : null).Open();
        if (g.Name != null) el.Add(new El("n").Text(g.Name));
        foreach (var m in g.Members.Where(m => m != forJid)) el.Add(new El("m").Text(m));
        return el;
    }

    Relation RelationOf(Account me, Account other)
    {
        if (!me.Relations.TryGetValue(other.Jid, out var r))
            me.Relations[other.Jid] = r = new Relation();
        return r;
    }

    bool HasBlocked(Account who, Account whom) =>
        who.Relations.TryGetValue(whom.Jid, out var r) && r.Blocked;

    /// <summary>
    /// Roster v5: everything without ts; with ts only what changed after it, including
    /// &lt;remove&gt; and &lt;remove-group&gt; for what left the roster. Always answers a new ts.
    /// </summary>
    void Roster(ChatSession s, string id, Account me, XElement query)
    {
        long since = long.TryParse((string)query.Attribute("ts"), out var t) ? t : 0;
        bool full = since <= 0;
        var result = new El("query", NsRoster);
        var items = new List<El>();

        foreach (var (jid, rel) in me.Relations)
        {
            if (!_accounts.TryGetValue(jid, out var other)) continue;
            if (rel.Friend || rel.Blocked)
            {
                if (full || rel.Ts > since || other.ProfileTs > since)
                    items.Add(ContactItem(other, rel.Blocked));
            }
            else if (!full && rel.Ts > since)
            {
                items.Add(new El("remove").A("jid", jid));
            }
        }
        foreach (var (gjid, membership) in me.Groups)
        {
            if (!_groups.TryGetValue(gjid, out var g)) continue;
            if (membership.Member)
            {
                if (full || membership.Ts > since || g.Ts > since)
                    items.Add(GroupItem(g, membership.AckNeeded, me.Jid));
            }
            else if (!full && membership.Ts > since)
            {
                items.Add(new El("remove-group").A("jid", gjid));
            }
        }

        result.A("ts", Clock().ToString()).Open().Add(items);
        Result(s, id, result);
    }

    void Friend(ChatSession s, string id, Account me, XElement query)
    {
        var op = query.Elements().FirstOrDefault();
        string name = op?.Name.LocalName;
        string jid = BareJid((string)op?.Attribute("jid"));

        if (name == "item")
        {
            // Lookup by username (user search) or by jid (unknown sender); the only not-found
            // answer the client can read is the query-wrapped <item-not-found/> (§2.6).
            string username = (string)op.Attribute("username");
            var found = username != null ? FindByUsername(username) : FindByJid(jid);
            if (found == null)
            {
                Error(s, id, new El("query", NsFriend).Add(new El("item-not-found")));
                return;
            }
            Result(s, id, new El("query", NsFriend).Add(ContactItem(found, HasBlocked(me, found))));
            return;
        }

        var other = FindByJid(jid);
        if (name is "add" or "remove" or "block" or "unblock" && other == null)
        {
            GenericError(s, id, 404, "cancel", "No such user: " + jid);
            return;
        }
        switch (name)
        {
            case "add":
            {
                var rel = RelationOf(me, other);
                rel.Friend = true;
                rel.Ts = Clock();
                Result(s, id, new El("query", NsFriend).Add(ContactItem(other, rel.Blocked)));
                return;
            }
            case "remove":
            case "block":
            case "unblock":
            {
                var rel = RelationOf(me, other);
                if (name == "remove") rel.Friend = false;
                else rel.Blocked = name == "block";
                rel.Ts = Clock();
                Result(s, id);
                return;
            }
            default:
                Result(s, id);
                return;
        }
    }

    /// <summary>Friends of friends and people found in the user's address book, not yet friends and not blocked.</summary>
    void Suggest(ChatSession s, string id, Account me)
    {
        var candidates = new List<Account>();
        void Consider(string jid)
        {
            if (!_accounts.TryGetValue(jid, out var c) || c == me || candidates.Contains(c)) return;
            if (me.Relations.TryGetValue(jid, out var r) && (r.Friend || r.Blocked)) return;
            if (HasBlocked(c, me)) return;
            candidates.Add(c);
        }
        foreach (var (friendJid, rel) in me.Relations)
        {
            if (!rel.Friend || !_accounts.TryGetValue(friendJid, out var friend)) continue;
            foreach (var (jid, theirs) in friend.Relations)
                if (theirs.Friend) Consider(jid);
        }
        foreach (var jid in me.AddressBookMatches) Consider(jid);

        Result(s, id, new El("query", NsSuggest).Open().Add(candidates.Select(c => ContactItem(c, false))));
    }

    static string Digits(string phone) => new string((phone ?? "").Where(char.IsDigit).ToArray());

    /// <summary>Phone numbers match on their last ten digits (country and trunk prefixes differ), at least seven.</summary>
    static bool SamePhone(string a, string b)
    {
        if (a.Length < 7 || b.Length < 7) return false;
        string ta = a.Length > 10 ? a[^10..] : a, tb = b.Length > 10 ? b[^10..] : b;
        return ta == tb;
    }

    /// <summary>
    /// Address-book upload: keeps the user's own phone, matches the uploaded e-mails and phone
    /// numbers against registered users and answers the number of users found. &lt;contacts d="1"/&gt;
    /// (or &lt;my d="1"/&gt;) opts out: the matches are forgotten and the user is no longer matched by others.
    /// </summary>
    void Matching(ChatSession s, string id, Account me, XElement match)
    {
        XName N(string local) => XName.Get(local, NsMatching);
        var my = match.Element(N("my"));
        var contacts = match.Element(N("contacts"));

        if ((string)my?.Attribute("d") == "1" || (string)contacts?.Attribute("d") == "1")
        {
            me.AddressBookMatches.Clear();
            me.MatchingOptOut = true;
            Result(s, id, new El("match", NsMatching).Add(new El("hits").A("c", "0")));
            return;
        }

        me.MatchingOptOut = false;
        string myPhone = Digits((string)my?.Element(N("phone")));
        if (myPhone.Length > 0) me.Phone = myPhone;

        var hits = new HashSet<string>();
        var others = _accounts.Values.Where(a => a != me && !a.MatchingOptOut).ToList();
        foreach (var entry in contacts?.Elements() ?? Enumerable.Empty<XElement>())
        {
            if ((string)entry.Attribute("d") == "1") continue;
            string value = entry.Value.Trim();
            IEnumerable<Account> found = entry.Name.LocalName switch
            {
                "email" => others.Where(a => string.Equals(a.Email, value, StringComparison.OrdinalIgnoreCase)),
                "phone" => others.Where(a => a.Phone != null && SamePhone(a.Phone, Digits(value))),
                _ => Enumerable.Empty<Account>(),
            };
            foreach (var a in found)
            {
                hits.Add(a.Jid);
                me.AddressBookMatches.Add(a.Jid);
            }
        }
        Result(s, id, new El("match", NsMatching).Add(new El("hits").A("c", hits.Count.ToString())));
    }
}
