using System.Collections.Concurrent;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Server;
using Xunit;
using State = Fendelix.Phone.Core.Datatypes.Message.MessageState;

namespace Fendelix.Tests;

/// <summary>Issue 8: group chats through the core (GroupManager, the group parts of the contact and conversation managers) and the chat server.</summary>
public sealed class GroupTests : ChatServerTest
{
    /// <summary>A user with its upgrades (chat → group) and the ack flag of each group add or update.</summary>
    sealed record GroupUser : User
    {
        public GroupUser(User user) : base(user) { }
        public ConcurrentQueue<(string Chat, string Group)> Upgrades { get; init; }
        public ConcurrentQueue<(string Group, bool RequireAck)> AckFlags { get; init; }
        public Contact Group(string jid) => Get(jid);
        public string[] Members(string jid) => Phone.Do(() => Group(jid)?.GroupMembers.OrderBy(m => m).ToArray());
        public List<Message> Dialogue(string jid) => Phone.Do(() => Phone.Core.Conversations.GetDialogue(jid).ToList());
    }

    /// <summary>A registered (or, given a username, logged-in) user whose upgrades and group ack flags are recorded from the start.</summary>
    GroupUser NewUser(string first, string username = null)
    {
        var upgrades = new ConcurrentQueue<(string, string)>();
        var ackFlags = new ConcurrentQueue<(string, bool)>();
        Action<Contact> onGroup = x => { if (x.IsGroup) ackFlags.Enqueue((x.Identifier, x.RequireAck)); };
        var user = base.NewUser(first, username, subscribe: phone =>
        {
            phone.Core.Conversations.OnUpgradeToGroupConvo += (chat, group) => upgrades.Enqueue((chat, group));
            phone.Core.Contacts.OnContactAdded += onGroup;
            phone.Core.Contacts.OnContactUpdated += onGroup;
        });
        return new GroupUser(user) { Upgrades = upgrades, AckFlags = ackFlags };
    }

    static string[] Sorted(params User[] users) => users.Select(u => u.Jid).OrderBy(j => j).ToArray();

    /// <summary>A, chatting with B, makes a group with B and C (as GroupViewModel.CreateGroup does); returns its jid.</summary>
    string CreateGroup(User a, User b, User c, string name = "Trip")
    {
        Send(a, b.Jid, "hi B");
        TestPhone.WaitFor(() => b.Received.Any(m => Text(m) == "hi B"), "B got A's text");
        var result = a.Phone.Request(cb => a.Phone.Core.Groups.CreateGroup(cb, name, b.Jid, c.Jid));
        Assert.True(result.IsCompleted, "create failed: " + result.ErrorCode + " " + result.ErrorText);
        return (string)result.AsyncState;
    }

    [Fact]
    public void GroupIsCreatedFromAChatAndReachesTheMembers()
    {
        var (a, b, c) = (NewUser("Ann"), NewUser("Bob"), NewUser("Cy"));
        string g = CreateGroup(a, b, c);

        Assert.EndsWith("@" + ChatServer.GroupDomain, g);
        // A: the group is stored, and the chat with B became it (its text copied over).
        var ag = a.Group(g);
        Assert.True(ag.IsGroup && ag.IsInRoster);
        Assert.Equal("Trip", ag.DisplayName);
        Assert.Equal(Sorted(b, c), a.Members(g));
        Assert.Contains((b.Jid, g), a.Upgrades);
        Assert.Contains("hi B", a.Dialogue(g).Select(Text));

        // B and C get the group by admin info: name and the other members; B's chat with A is upgraded too.
        foreach (var (u, others) in new[] { (b, Sorted(a, c)), (c, Sorted(a, b)) })
        {
            TestPhone.WaitFor(() => u.Group(g) is { IsInRoster: true } x && x.GroupMembers.Count == 2, "group on " + u.Username);
            Assert.Equal("Trip", u.Group(g).DisplayName);
            Assert.Equal(others, u.Members(g));
            TestPhone.WaitFor(() => u.Received.Any(m => m.BinId == g && !m.IsUserGenerated), "system line on " + u.Username);
        }
        TestPhone.WaitFor(() => b.Upgrades.Contains((a.Jid, g)), "B's chat with A upgraded");
        Assert.Contains("hi B", b.Dialogue(g).Select(Text));
        Assert.DoesNotContain(c.Upgrades, up => up.Group == g);

        // Their next roster (asked for on the admin info) keeps the group as it is.
        foreach (var u in new[] { b, c })
        {
            long before = u.Phone.Do(() => u.Phone.Core.Contacts.LastUpdatedTimestamp);
            u.Phone.Do(() => u.Phone.Core.Contacts.RequestContactUpdates());
            TestPhone.WaitFor(() => u.Phone.Do(() => u.Phone.Core.Contacts.LastUpdatedTimestamp) > before, "roster on " + u.Username);
            Assert.True(u.Group(g).IsInRoster);
            Assert.Equal("Trip", u.Group(g).DisplayName);
            Assert.Equal(2, u.Group(g).GroupMembers.Count);
        }
    }

    [Fact]
    public void GroupTextReachesTheOtherMembersAndReceiptsNameTheGroup()
    {
        var (a, b, c) = (NewUser("Ann"), NewUser("Bob"), NewUser("Cy"));
        string g = CreateGroup(a, b, c);
        foreach (var u in new[] { b, c })
            TestPhone.WaitFor(() => u.Group(g) is { IsInRoster: true }, "group on " + u.Username);

        var sent = Send(a, g, "hello all");
        foreach (var u in new[] { b, c })
        {
            TestPhone.WaitFor(() => u.Received.Any(m => Text(m) == "hello all"), "group text on " + u.Username);
            var m = u.Received.Single(m => Text(m) == "hello all");
            Assert.Equal(a.Jid, m.CorrespondentId);
            Assert.Equal(g, m.BinId);
            Assert.Contains(u.Dialogue(g), d => d.Uid == m.Uid);
        }
        Assert.DoesNotContain(a.Received, m => Text(m) == "hello all");
        // Delivered receipts from the server, then C's read receipt, name the group (C's, as A's
        // chat with B, the group's origin, would take B's receipts to the group anyway).
        TestPhone.WaitFor(() => sent.ReadState == State.Delivered, "A's group text delivered");
        c.Phone.Do(() => c.Phone.Core.Conversations.ReadConversation(g));
        TestPhone.WaitFor(() => sent.ReadState == State.Received, "A's group text read");
    }

    [Fact]
    public void AddedMemberJoinsAndEveryMemberLearnsOfIt()
    {
        var (a, b, c, d) = (NewUser("Ann"), NewUser("Bob"), NewUser("Cy"), NewUser("Dee"));
        string g = CreateGroup(a, b, c);
        foreach (var u in new[] { b, c })
            TestPhone.WaitFor(() => u.Group(g)?.GroupMembers.Count == 2, "group on " + u.Username);

        var added = a.Phone.Request(cb => a.Phone.Core.Groups.AddUserToGroup(cb, g, d.Jid));
        Assert.True(added.IsCompleted, "add failed: " + added.ErrorCode);
        Assert.Equal(g, added.AsyncState);
        foreach (var (u, others) in new[] { (a, Sorted(b, c, d)), (b, Sorted(a, c, d)), (c, Sorted(a, b, d)), (d, Sorted(a, b, c)) })
            TestPhone.WaitFor(() => u.Members(g)?.SequenceEqual(others) == true, "members on " + u.Username);
        Assert.True(d.Group(g).IsInRoster);
        Assert.Equal("Trip", d.Group(g).DisplayName);

        // Someone already in the group: 205, nothing changes, and the stream stays open.
        var again = a.Phone.Request(cb => a.Phone.Core.Groups.AddUserToGroup(cb, g, b.Jid));
        Assert.False(again.IsCompleted);
        Assert.Equal(205, again.ErrorCode);
        Assert.Equal(Sorted(b, c, d), a.Members(g));
        Send(a, g, "welcome");
        TestPhone.WaitFor(() => d.Received.Any(m => Text(m) == "welcome" && m.BinId == g), "D got the group text");
        Assert.True(_server.IsConnected(a.Jid));
    }

    [Fact]
    public void LeaverDropsTheGroupAndTheOthersLearnOfIt()
    {
        var (a, b, c) = (NewUser("Ann"), NewUser("Bob"), NewUser("Cy"));
        string g = CreateGroup(a, b, c);
        var a2 = NewUser("Ann", a.Username);   // A's second phone: its full roster brings the group
        TestPhone.WaitFor(() => a2.Group(g) is { IsInRoster: true }, "group on A's second phone");

        var left = a.Phone.Request(cb => a.Phone.Core.Groups.LeaveGroup(cb, g));
        Assert.True(left.IsCompleted, "leave failed: " + left.ErrorCode);
        Assert.False(a.Group(g).IsInRoster);
        foreach (var (u, others) in new[] { (b, Sorted(c)), (c, Sorted(b)) })
            TestPhone.WaitFor(() => u.Members(g)?.SequenceEqual(others) == true, "A gone on " + u.Username);

        // The second phone still lists the group; the server says A is no member: taken as left.
        var again = a2.Phone.Request(cb => a2.Phone.Core.Groups.LeaveGroup(cb, g));
        Assert.Equal(201, again.ErrorCode);
        Assert.False(a2.Group(g).IsInRoster);
    }

    [Fact]
    public void FullRosterBringsTheGroupsAndAGroupWithoutMembersIsLeft()
    {
        var (a, b, c) = (NewUser("Ann"), NewUser("Bob"), NewUser("Cy"));
        string kept = CreateGroup(a, b, c);
        string empty = CreateGroup(a, b, c, "Gone");
        foreach (var u in new[] { b, c })
        {
            TestPhone.WaitFor(() => u.Group(empty) is { IsInRoster: true }, "second group on " + u.Username);
            Assert.True(u.Phone.Request(cb => u.Phone.Core.Groups.LeaveGroup(cb, empty)).IsCompleted);
        }

        // A on a new phone: a full roster lists both groups with their members (none left in the second).
        var fresh = NewUser("Ann", a.Username);
        TestPhone.WaitFor(() => fresh.Group(kept) is { IsInRoster: true }, "kept group on the new phone");
        Assert.Equal("Trip", fresh.Group(kept).DisplayName);
        Assert.Equal(Sorted(b, c), fresh.Members(kept));
        Assert.True(fresh.Phone.Do(() => fresh.Phone.Core.Conversations.Conversations.ContainsKey(kept)));
        TestPhone.WaitFor(() => fresh.Group(empty) is { IsInRoster: false }, "memberless group left");

        // Left on the server too: another new phone's full roster has only the first group.
        var third = NewUser("Ann", a.Username);
        TestPhone.WaitFor(() => third.Group(kept) is { IsInRoster: true }, "kept group on the third phone");
        Assert.Null(third.Group(empty));
    }

    [Fact]
    public void GroupMarkedAckNeededIsAcknowledgedAndTheMarkClears()
    {
        var (a, b, c) = (NewUser("Ann"), NewUser("Bob"), NewUser("Cy"));
        c.Phone.Exit();   // C is away when the group is made: it learns of it from its roster
        string g = CreateGroup(a, b, c);

        var c2 = NewUser("Cy", c.Username);
        TestPhone.WaitFor(() => c2.AckFlags.Contains((g, true)), "group marked ack-needed in C's roster");
        TestPhone.WaitFor(() => c2.Group(g) is { RequireAck: false, IsInRoster: true }, "C's ack answered");

        // The server's mark is gone: C's next full roster brings the group unmarked.
        var c3 = NewUser("Cy", c.Username);
        TestPhone.WaitFor(() => c3.Group(g) is { IsInRoster: true }, "group on C's third phone");
        Assert.DoesNotContain((g, true), c3.AckFlags);
    }
}
