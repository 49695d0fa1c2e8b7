// Stand-in for the chat service (see ChatServer.cs): group administration — create, add member,
// leave, rename, acknowledge — and the group-admin messages members receive (protocol.md §2.15-2.17,
// §3.2). Group jids are in the domain the client recognises groups by.
using System.Xml.Linq;

namespace Fendelix.Server;

public sealed partial class ChatServer
{
    static El GroupCondition(string condition, string text = null)
    {
        var el = new El(condition);
        if (text != null) el.Text(text);
        return new El("query", NsGroups).Add(el);
    }

    void GroupAdmin(ChatSession s, string id, Account me, XElement query)
    {
        XName N(string local) => XName.Get(local, NsGroups);
        var g = query.Element(N("g"));
        if (g == null)
        {
            Result(s, id);
            return;
        }
        string gjid = (string)g.Attribute("jid");
        if (gjid == null)
        {
            CreateGroup(s, id, me, (string)g.Element(N("n")), g.Elements(N("m")).Select(m => BareJid(m.Value.Trim())).ToList());
            return;
        }

        if (!_groups.TryGetValue(gjid, out var group))
        {
            Error(s, id, GroupCondition("deleted"));
            return;
        }
        me.Groups.TryGetValue(gjid, out var membership);
        bool isMember = membership != null && membership.Member;
        if (!isMember)
        {
            // Leaving a group one is not in is answered <not-member/>; the client takes that as left.
            Error(s, id, GroupCondition("not-member"));
            return;
        }

        if (g.Element(N("l")) != null) LeaveGroup(s, id, me, group, membership);
        else if (g.Element(N("ack")) != null) AckGroup(s, id, membership);
        else if (g.Element(N("m")) is { } m) AddMember(s, id, me, group, BareJid(m.Value.Trim()));
        else if (g.Element(N("n")) is { } n) RenameGroup(s, id, me, group, n.Value);
        else Result(s, id);
    }

    /// <summary>
    /// Creates a group of the creator, the contact of the chat it grows from (the first &lt;m&gt;)
    /// and the invited contact. The creator gets the group in the result; the others get it in a
    /// group-admin message and must acknowledge it. The chat partner's message carries &lt;c&gt;, so
    /// its client turns the one-on-one chat with the creator into the group, as the creator's does.
    /// </summary>
    void CreateGroup(ChatSession s, string id, Account me, string name, List<string> invited)
    {
        var members = new List<Account> { me };
        foreach (var jid in invited)
        {
            var a = FindByJid(jid);
            if (a == null)
            {
                Error(s, id, GroupCondition("invalid", "No such user: " + jid));
                return;
            }
            if (HasBlocked(a, me))
            {
                Error(s, id, GroupCondition("user-blocked"));
                return;
            }
            if (!members.Contains(a)) members.Add(a);
        }
        if (members.Count > MaxGroupSize)
        {
            Error(s, id, GroupCondition("full"));
            return;
        }

        long now = Clock();
        var group = new Group
        {
            Jid = "g" + Guid.NewGuid().ToString("N")[..12] + "@" + GroupDomain,
            Name = string.IsNullOrWhiteSpace(name) ? null : name,
            Creator = me.Jid,
            Ts = now,
        };
        group.Members.AddRange(members.Select(a => a.Jid));
        _groups[group.Jid] = group;
        foreach (var a in members)
            a.Groups[group.Jid] = new Membership { Member = true, AckNeeded = a != me, Ts = now };
        Log($"{me.Username} created group {group.Jid} with {string.Join(", ", members.Skip(1).Select(a => a.Username))}");

        Result(s, id, new El("query", NsGroups).Add(GroupItem(group, false, me.Jid)));

        string others = string.Join(" and ", members.Skip(1).Select(a => a.DisplayName));
        string chatPartner = invited.FirstOrDefault();
        foreach (var a in members.Skip(1))
        {
            var info = new El("g").A("jid", group.Jid).A("ack-needed", "1");
            if (group.Name != null) info.Add(new El("n").Text(group.Name));
            if (a.Jid == chatPartner) info.Add(new El("c").Text(me.Jid));
            foreach (var m in group.Members)
                if (m != a.Jid && !(a.Jid == chatPartner && m == me.Jid)) info.Add(new El("m").Text(m));
            SendAdminMessage(a, me.Jid, info, $"{me.DisplayName} started a group with {others}");
        }
    }

    void AddMember(ChatSession s, string id, Account me, Group group, string newJid)
    {
        var added = FindByJid(newJid);
        if (added == null)
        {
            Error(s, id, GroupCondition("invalid", "No such user: " + newJid));
            return;
        }
        if (group.Members.Contains(added.Jid))
        {
            Error(s, id, GroupCondition("conflict"));
            return;
        }
        if (HasBlocked(added, me))
        {
            Error(s, id, GroupCondition("user-blocked"));
            return;
        }
        if (group.Members.Count >= MaxGroupSize)
        {
            Error(s, id, GroupCondition("full"));
            return;
        }

        long now = Clock();
        var existing = group.Members.ToList();
        group.Members.Add(added.Jid);
        group.Ts = now;
        added.Groups[group.Jid] = new Membership { Member = true, AckNeeded = true, Ts = now };
        Result(s, id);

        // The adder's client adds the member itself when the result arrives.
        foreach (var jid in existing.Where(j => j != me.Jid))
        {
            var info = new El("g").A("jid", group.Jid);
            if (group.Name != null) info.Add(new El("n").Text(group.Name));
            info.Add(new El("m").Text(added.Jid));
            SendAdminMessage(_accounts[jid], me.Jid, info, $"{me.DisplayName} added {added.DisplayName}");
        }
        var full = GroupItem(group, true, added.Jid);
        SendAdminMessage(added, me.Jid, full, $"{me.DisplayName} added you to the group");
    }

    void LeaveGroup(ChatSession s, string id, Account me, Group group, Membership membership)
    {
        long now = Clock();
        group.Members.Remove(me.Jid);
        group.Ts = now;
        membership.Member = false;
        membership.AckNeeded = false;
        membership.Ts = now;
        Result(s, id);

        foreach (var jid in group.Members)
        {
            var info = new El("g").A("jid", group.Jid);
            if (group.Name != null) info.Add(new El("n").Text(group.Name));
            info.Add(new El("l").Text(me.Jid));
            SendAdminMessage(_accounts[jid], me.Jid, info, $"{me.DisplayName} left the group");
        }
    }

    void RenameGroup(ChatSession s, string id, Account me, Group group, string name)
    {
        group.Name = string.IsNullOrWhiteSpace(name) ? null : name;
        group.Ts = Clock();
        Result(s, id);
        foreach (var jid in group.Members.Where(j => j != me.Jid))
        {
            var info = new El("g").A("jid", group.Jid).Add(new El("n").Text(group.Name ?? ""));
            SendAdminMessage(_accounts[jid], me.Jid, info, $"{me.DisplayName} renamed the group");
        }
    }

    /// <summary>The client took in the group it was put into (GroupAckRequest).</summary>
    void AckGroup(ChatSession s, string id, Membership membership)
    {
        if (membership.AckNeeded)
        {
            membership.AckNeeded = false;
            membership.Ts = Clock();
        }
        Result(s, id);
    }

    /// <summary>A group-admin message (§3.2): the &lt;g&gt; info and a system line, from the member who acted.</summary>
    void SendAdminMessage(Account to, string fromJid, El info, string line)
    {
        string msgId = Guid.NewGuid().ToString();
        var xml = new El("message").A("type", "groupchat").A("from", fromJid).A("id", msgId)
            .Add(info)
            .Add(new El("sysmsg").Text(line))
            .Add(new El("fendelix").A("push", "true").A("qos", "true").A("timestamp", Clock().ToString()))
            .ToString();
        Deliver(to, new Delivery { Id = msgId, Xml = xml, NeedsAck = true });
    }
}
