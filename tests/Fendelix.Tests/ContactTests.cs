/*
 * Runs contact scenarios end to end: each test registers users on the in-process server, drives
 * their contact managers through Call and Ok, and reads client state back with Get. Most tests
 * then log the same username in on a second phone with a fresh store (OtherDevice), so they also
 * check what the server's roster holds and not only the first phone's local state. Phones and
 * server are torn down by the base class's Dispose after each test.
 */
using System.Collections.Concurrent;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Storage;
using Fendelix.Server;
using Microsoft.Phone.UserData;
using Xunit;
using Contact = Fendelix.Phone.Core.Datatypes.Contact;

namespace Fendelix.Tests;

/// <summary>Issue 5: contact jobs and address-book matching through the core and the chat server.</summary>
public sealed class ContactTests : ChatServerTest
{
    /// <summary>A registered phone whose first roster sync (after the stream-init QoS) is done.</summary>
    User NewUser(string first, string last) => Synced(base.NewUser(first, last: last));

    /// <summary>The user's other phone (a fresh store) logged in: its full roster is the server's.</summary>
    User OtherDevice(User user) => Synced(base.NewUser(null, user.Username));

    /// <summary>
    /// Waits until LastUpdatedTimestamp is above zero, meaning the first roster sync has been
    /// applied. Without this, a test reading roster state right after NewUser or OtherDevice could
    /// see an empty manager.
    /// </summary>
    static User Synced(User u)
    {
        TestPhone.WaitFor(() => u.Phone.Do(() => u.Contacts.LastUpdatedTimestamp) > 0, "first roster sync");
        return u;
    }

    /// <summary>Makes a call of the user's contact manager; returns the result with its error code.</summary>
    static RequestAsyncResult Call(User u, Action<IContactManager, AsyncCallback> call) =>
        u.Phone.Request(cb => call(u.Contacts, cb));

    /// <summary>
    /// Fails with the error code and text when the call did not succeed. It returns the result so
    /// callers can take AsyncState in one expression.
    /// </summary>
    static RequestAsyncResult Ok(RequestAsyncResult r)
    {
        Assert.True(r.ErrorCode == 0, "error " + r.ErrorCode + ": " + r.ErrorText);
        return r;
    }

    /// <summary>
    /// Gives the texts of the dialogue keyed by bin, or an empty array when no such conversation
    /// exists yet. This lets WaitFor polls call it before the first message has arrived.
    /// </summary>
    static string[] Texts(User u, string bin) => u.Phone.Do(() =>
        u.Phone.Core.Conversations.Conversations.ContainsKey(bin)
            ? u.Phone.Core.Conversations.GetDialogue(bin).Select(Text).ToArray()
            : Array.Empty<string>());

    [Fact]
    public void RosterSyncBringsFriendsBlockedAndGroupsThenOnlyWhatChanged()
    {
        // Five users: A adds B and C and blocks E, and B makes a group of itself, A and C. D stays
        // unknown to A until the incremental step below.
        var a = NewUser("Ann", "Able");
        var b = NewUser("Bob", "Baker");
        var c = NewUser("Cy", "Cole");
        var e = NewUser("Eve", "Evans");
        var d = NewUser("Dee", "Dunn");
        Ok(Call(a, (m, cb) => m.AddFriend(b.Jid, cb)));
        Ok(Call(a, (m, cb) => m.AddFriend(c.Jid, cb)));
        Ok(Call(a, (m, cb) => m.BlockContact(e.Jid, cb)));
        // The group's jid comes back as the request's AsyncState. The as cast gives null for
        // anything else, which the NotNull check catches.
        var group = Ok(Call(b, (m, cb) => b.Phone.Core.Groups.CreateGroup(cb, "Crew", a.Jid, c.Jid))).AsyncState as string;
        Assert.NotNull(group);

        // Full sync on A's other phone: everything the server holds for A.
        var a2 = OtherDevice(a);
        var bob = a2.Get(b.Jid);
        Assert.True(bob.IsInRoster && !bob.IsBlocked && !bob.IsStub);
        Assert.Equal("Bob Baker", bob.DisplayName);
        Assert.Equal(b.Username, bob.Username);
        Assert.True(a2.Get(c.Jid).IsInRoster);
        Assert.True(a2.Get(e.Jid).IsBlocked);
        // Synced only waits for the timestamp, so the group is polled for rather than read at
        // once.
        TestPhone.WaitFor(() => a2.Get(group) != null, "the group from the full sync");
        var crew = a2.Get(group);
        Assert.True(crew.IsGroup && crew.IsInRoster);
        Assert.Equal("Crew", crew.DisplayName);
        Assert.Contains(b.Jid, crew.GroupMembers);
        Assert.Contains(c.Jid, crew.GroupMembers);

        // A adds D on the first phone; the second phone's next sync sends its timestamp and gets only that.
        Ok(Call(a, (m, cb) => m.AddFriend(d.Jid, cb)));
        // Kept so the wait below can tell the incremental sync apart from the first one.
        long before = a2.Phone.Do(() => a2.Contacts.LastUpdatedTimestamp);
        var changed = new ConcurrentQueue<string>();
        // Handlers are attached in the same call that requests updates, so no event from that sync
        // can be missed.
        a2.Phone.Do(() =>
        {
            a2.Contacts.OnContactAdded += x => changed.Enqueue(x.Identifier);
            a2.Contacts.OnContactUpdated += x => changed.Enqueue(x.Identifier);
            a2.Contacts.RequestContactUpdates();
        });
        TestPhone.WaitFor(() => a2.Phone.Do(() => a2.Contacts.LastUpdatedTimestamp) > before && a2.Get(d.Jid) is { IsInRoster: true }, "D in the second sync");
        // An incremental sync must report only D; contacts unchanged since the stored timestamp
        // must raise neither event.
        Assert.DoesNotContain(b.Jid, changed);
        Assert.DoesNotContain(c.Jid, changed);
        Assert.DoesNotContain(e.Jid, changed);

        // The timestamp is the server's clock (epoch ms), stored for the next start: after a restart the
        // first sync asks from it, so C, dropped meanwhile on the first phone, arrives as <remove>.
        long ts = a2.Phone.Do(() => a2.Contacts.LastUpdatedTimestamp);
        // The timestamp is checked as epoch milliseconds within a minute either side of now.
        Assert.InRange(ts, DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeMilliseconds());
        Assert.Equal(ts, a2.Phone.Do(() => FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Contact_LastUpdateTime) as long?));
        // The second phone is exited before C is removed, so the removal can only reach it through
        // the sync at restart. The with expression keeps the jid and username but swaps in the
        // restarted phone on the same store.
        a2.Phone.Exit();
        Ok(Call(a, (m, cb) => m.RemoveFriend(c.Jid, cb)));
        var again = a2 with { Phone = Restart(a2) };
        TestPhone.WaitFor(() => again.Get(c.Jid) is { IsInRoster: false }, "C's <remove> after the restart");
        Assert.True(again.Get(b.Jid).IsInRoster);
        // The restart's sync advanced the stored timestamp past the one saved before exit.
        Assert.True(again.Phone.Do(() => again.Contacts.LastUpdatedTimestamp) > ts);
    }

    [Fact]
    public void FindContactByUsernameAndAnUnknownNameIsError201()
    {
        var a = NewUser("Ann", "Able");
        var b = NewUser("Bob", "Baker");
        int reopened = 0;
        // Counts reopened sessions, to show below that the 201 error did not tear the connection
        // down.
        a.Phone.Do(() => a.Phone.Core.Network.OnSessionOpened += () => Interlocked.Increment(ref reopened));

        var miss = Call(a, (m, cb) => m.FindContact(Unique("nobody"), cb));
        Assert.Equal(201, miss.ErrorCode);

        var hit = Ok(Call(a, (m, cb) => m.FindContact(b.Username, cb)));
        var found = Assert.IsType<Contact>(hit.AsyncState);
        Assert.Equal(b.Jid, found.Identifier);
        Assert.Equal("Bob Baker", found.DisplayName);
        Assert.False(found.IsInRoster);
        // The contact FindContact returns is the same instance the manager keeps for that jid.
        Assert.Same(found, a.Get(b.Jid));
        Assert.Equal(0, reopened);
        Assert.True(_server.IsConnected(a.Username));
    }

    [Fact]
    public void AddFriendAndMessagingANonFriendPutThemInTheServersRoster()
    {
        var a = NewUser("Ann", "Able");
        var b = NewUser("Bob", "Baker");
        var c = NewUser("Cy", "Cole");
        var changes = new ConcurrentQueue<FriendStatusEventArgs>();
        a.Phone.Do(() => a.Contacts.OnFriendStatusChanged += changes.Enqueue);

        Ok(Call(a, (m, cb) => m.FindContact(b.Username, cb)));
        Ok(Call(a, (m, cb) => m.AddFriend(b.Jid, cb)));
        Assert.True(a.Get(b.Jid).IsInRoster);
        Assert.Contains(changes, x => x.ContactChanged.Identifier == b.Jid && x.FriendAdded);

        // C is not a friend. Sending to C must add C to the roster and resolve it from a stub.
        Send(a, c.Jid, "hello");
        TestPhone.WaitFor(() => a.Get(c.Jid) is { IsInRoster: true, IsStub: false }, "C added by the message");

        // A jid the server does not know fails. The null-conditional covers the manager having no
        // contact for it at all.
        var nobody = Call(a, (m, cb) => m.AddFriend("nobody@" + _server.Domain, cb));
        Assert.NotEqual(0, nobody.ErrorCode);
        Assert.False(a.Get("nobody@" + _server.Domain)?.IsInRoster ?? false);

        var a2 = OtherDevice(a);
        Assert.True(a2.Get(b.Jid).IsInRoster);
        Assert.True(a2.Get(c.Jid).IsInRoster);
    }

    [Fact]
    public void RemoveFriendLeavesTheRosterAndDeletesTheChat()
    {
        var a = NewUser("Ann", "Able");
        var b = NewUser("Bob", "Baker");
        Ok(Call(a, (m, cb) => m.AddFriend(b.Jid, cb)));
        Send(a, b.Jid, "hi");
        // Waits for the chat to exist, so the check after RemoveFriend shows deletion rather than
        // a conversation never made.
        TestPhone.WaitFor(() => Texts(a, b.Jid).Contains("hi"), "A's chat with B");

        Ok(Call(a, (m, cb) => m.RemoveFriend(b.Jid, cb)));
        Assert.False(a.Get(b.Jid).IsInRoster);
        Assert.False(a.Phone.Do(() => a.Phone.Core.Conversations.Conversations.ContainsKey(b.Jid)));

        var a2 = OtherDevice(a);
        Assert.False(a2.Get(b.Jid)?.IsInRoster ?? false);
    }

    [Fact]
    public void BlockAndUnblockShowOnTheClientAndInTheNextRoster()
    {
        var a = NewUser("Ann", "Able");
        var b = NewUser("Bob", "Baker");
        var events = new ConcurrentQueue<BlockStatusEventArgs>();
        a.Phone.Do(() => a.Contacts.OnBlockStatusChanged += events.Enqueue);
        Ok(Call(a, (m, cb) => m.AddFriend(b.Jid, cb)));
        Send(b, a.Jid, "before");
        TestPhone.WaitFor(() => Texts(a, b.Jid).Contains("before"), "B's first message");
        // Indexes the conversation directly; this works because the wait above made sure it
        // exists.
        Conversation Chat() => a.Phone.Do(() => a.Phone.Core.Conversations.Conversations[b.Jid]);
        Assert.True(Chat().ShowConversation);

        Ok(Call(a, (m, cb) => m.BlockContact(b.Jid, cb)));
        Assert.True(a.Get(b.Jid).IsBlocked);
        Assert.Contains(events, x => x.ContactChanged.Identifier == b.Jid && x.Blocked);
        Assert.False(Chat().ShowConversation);
        var whileBlocked = Send(b, a.Jid, "while blocked");
        // Waits for the server to take the message, so it was routed while B was blocked. The
        // exact list at the end then shows it was never delivered.
        TestPhone.WaitFor(() => whileBlocked.ReadState >= Message.MessageState.Sent, "B's message taken by the server");
        var a2 = OtherDevice(a);
        Assert.True(a2.Get(b.Jid).IsBlocked);
        // The second phone's sync does not bring the blocked chat back into view on the first
        // phone.
        Assert.False(Chat().ShowConversation);

        Ok(Call(a, (m, cb) => m.UnblockContact(b.Jid, cb)));
        Assert.False(a.Get(b.Jid).IsBlocked);
        Assert.Contains(events, x => x.ContactChanged.Identifier == b.Jid && !x.Blocked);
        Assert.True(Chat().ShowConversation);
        // The second phone only learns of the unblock when it asks for updates, so the request is
        // made here.
        a2.Phone.Do(() => a2.Contacts.RequestContactUpdates());
        TestPhone.WaitFor(() => !a2.Get(b.Jid).IsBlocked, "the unblock in A's next roster");

        // The server drops what a blocked contact sends; what comes after the unblock arrives.
        Send(b, a.Jid, "after");
        TestPhone.WaitFor(() => Texts(a, b.Jid).Contains("after"), "B's message after the unblock");
        Assert.Equal(new[] { "before", "after" }, Texts(a, b.Jid));
    }

    [Fact]
    public void UnknownSenderIsResolvedByJidAndUnknownJidsAreDropped()
    {
        var a = NewUser("Ann", "Able");
        var b = NewUser("Bob", "Baker");
        Send(b, a.Jid, "who am I");
        TestPhone.WaitFor(() => a.Get(b.Jid) is { IsStub: false }, "B resolved on A");
        var bob = a.Get(b.Jid);
        Assert.Equal("Bob Baker", bob.DisplayName);
        Assert.Equal(b.Username, bob.Username);
        Assert.False(bob.IsInRoster);
        TestPhone.WaitFor(() => Texts(a, b.Jid).Contains("who am I"), "B's message on A");

        // A jid the server does not know is dropped; one in the group domain becomes a group.
        string ghost = Unique("ghost") + "@" + _server.Domain;
        // A jid in the group domain is taken as a group without the server knowing it, unlike the
        // ghost in the user domain.
        string group = Unique("g") + "@" + ChatServer.GroupDomain;
        a.Phone.Do(() => { a.Contacts.GetContact(ghost); a.Contacts.GetContact(group); });
        // An unknown user jid ends with no contact at all, not a lingering stub.
        TestPhone.WaitFor(() => a.Get(ghost) == null, "the unknown jid dropped");
        TestPhone.WaitFor(() => a.Get(group) is { IsGroup: true }, "the group jid made a group");
    }

    [Fact]
    public void SuggestFriendsAnswersFriendsOfFriends()
    {
        var a = NewUser("Ann", "Able");
        var b = NewUser("Bob", "Baker");
        var c = NewUser("Cy", "Cole");
        // Dee is registered but linked to nobody, so Dee must not be suggested.
        NewUser("Dee", "Dunn");
        Ok(Call(a, (m, cb) => m.AddFriend(b.Jid, cb)));
        Ok(Call(b, (m, cb) => m.AddFriend(c.Jid, cb)));
        Ok(Call(b, (m, cb) => m.AddFriend(a.Jid, cb)));

        var suggested = ((IEnumerable<Contact>)Ok(Call(a, (m, cb) => m.SuggestFriends(cb))).AsyncState).ToList();
        // Only C is suggested: a friend of B not yet A's friend. B is left out as A's friend
        // already, and A as the user asking.
        Assert.Equal(new[] { c.Jid }, suggested.Select(x => x.Identifier));
        Assert.Equal("Cy Cole", suggested[0].DisplayName);
        Assert.False(a.Get(c.Jid).IsInRoster);
    }

    [Fact]
    public void AddressBookUploadCountsRegisteredUsersAndOptOutClearsTheMatches()
    {
        var a = NewUser("Ann", "Able");
        var b = NewUser("Bob", "Baker");
        var c = NewUser("Cy", "Cole");
        // C gives the phone number (as the privacy page stores it) with an upload of an empty address book.
        var cDone = new ManualResetEventSlim();
        c.Phone.Do(() =>
        {
            // C's number is saved in the formatted form the privacy page uses. The upload below
            // carries it, since no address-book file is written for C.
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.AddressBook_UserPhoneNumber, FormatHelper.FormatPhoneNumber("+1 (555) 010-2233"));
            c.Phone.Core.AddressBook.OnAddressBookUploadComplete += _ => cDone.Set();
            c.Phone.Core.AddressBook.SendFullAddressBookUploadRequest();
        });
        Assert.True(cDone.Wait(15000), "C's upload");

        // A's phone book: B by e-mail, 499 strangers (so the upload takes two requests of about 500
        // entries), then C by number in another format.
        a.Phone.Do(() => File.WriteAllLines(Contacts.AddressBookFile,
            new[] { b.Username.ToUpperInvariant() + "@mail.test" }
                .Concat(Enumerable.Range(0, 499).Select(i => "stranger" + i + "@nowhere.test"))
                .Append("|555.010.2233").Append("|555 999 0000")));
        // A's book has 502 lines: B's e-mail upper-cased, 499 strangers, C's number in dotted form
        // and one unmatched number. Expecting exactly 2 hits means case and number format are
        // normalised before matching. One start event is expected although the upload goes out as
        // two requests.
        int started = 0;
        var hits = new TaskCompletionSource<int>();
        a.Phone.Do(() =>
        {
            a.Phone.Core.AddressBook.OnAddressBookUploadStart += () => Interlocked.Increment(ref started);
            a.Phone.Core.AddressBook.OnAddressBookUploadComplete += n => hits.TrySetResult(n);
            a.Phone.Core.AddressBook.SendFullAddressBookUploadRequest();
        });
        Assert.True(hits.Task.Wait(15000), "A's upload");
        Assert.Equal(2, hits.Task.Result);
        Assert.Equal(1, started);
        // Sorted so the comparison does not depend on the order the server answers in.
        string[] Suggested() => ((IEnumerable<Contact>)Ok(Call(a, (m, cb) => m.SuggestFriends(cb))).AsyncState).Select(x => x.Identifier).OrderBy(j => j).ToArray();
        Assert.Equal(new[] { b.Jid, c.Jid }.OrderBy(j => j), Suggested());

        // Uploading an empty book opts out. Afterwards suggestions from the address book are gone,
        // and the stored opt-in setting reads false.
        a.Phone.Do(() => a.Phone.Core.AddressBook.SendEmptyAddressBookUploadRequest());
        Assert.Empty(Suggested());
        Assert.False((bool)a.Phone.Do(() => FileSystemStorage.LoadSetting(FileSystemStorage.Setting.AddressBook_OptIn)));
    }
}
