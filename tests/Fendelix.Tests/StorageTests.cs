/*
 * Checks that the phone core's stored state survives a restart. Each test starts a TestPhone on a
 * store folder, changes contacts, conversations or settings through the core, and exits so
 * teardown saves. It then starts a new TestPhone on the same folder and checks what comes back.
 * Snapshot turns contacts, conversations and dialogues into one text, so a before/after pair is
 * compared with a single equality. Two tests prepare a folder before any phone runs there, with
 * old-format binary files or old databases, and check that loading converts them. Every read of a
 * phone's core or static storage goes through that phone's Do.
 */
using System.IO.IsolatedStorage;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.Platform;
using Xunit;
using static Fendelix.Tests.ChatServerTest;

namespace Fendelix.Tests;

public class StorageTests
{
    /// <summary>
    /// Domain shared by the offline tests; each user jid is built as name@Domain, while group jids
    /// use their own domain.
    /// </summary>
    const string Domain = "talk.chatservice.example";
    /// <summary>
    /// Loopback port 1, where these tests start no server, so only what storage loads and saves is
    /// under test.
    /// </summary>
    static readonly ServerConfig Offline = new ServerConfig("Offline", "127.0.0.1", 1, false, Domain, null, null, null);

    [Fact]
    public void ContactsGroupAndConversationComeBackAfterARestart()
    {
        string me = "me@" + Domain, alice = "alice@" + Domain, bob = "bob@" + Domain, group = "g1@groups.fendelix.com";
        // No folder is passed, so this phone gets a fresh, empty store folder.
        var phone = new TestPhone(Offline);
        phone.Do(() =>
        {
            // Stored credentials, as after a login: without them LoadFromStorage starts from a clean store.
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Credentials_Jid, me + "/CWP");
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Credentials_Password, "hash");
            phone.Core.Contacts.AddUpdateContact(Contact.CreateContact(alice, "alice", "Alice A", null, null, true, false));
            phone.Core.Contacts.AddUpdateContact(Contact.CreateGroup(group, "Friends", new List<string> { alice, bob }, false, alice, true));
            // The two messages are one second apart, so "first" then "second" is the order
            // expected after the restart.
            phone.Core.Conversations.SendMessage(Message.OutgoingTextMessage("first", alice, DateTime.Now));
            phone.Core.Conversations.SendMessage(Message.OutgoingTextMessage("second", alice, DateTime.Now.AddSeconds(1)));
        });
        // Exit tears the core down, which saves the stores; the second phone only sees what that
        // save wrote.
        phone.Exit();

        // Passing phone.Folder makes the new core load the store the first phone left.
        var again = new TestPhone(Offline, phone.Folder);
        again.Do(() =>
        {
            var contacts = again.Core.Contacts;
            Assert.Equal("Alice A", contacts.GetExistingContact(alice).DisplayName);
            Assert.Equal("alice", contacts.GetExistingContact(alice).Username);
            var g = contacts.GetExistingContact(group);
            Assert.True(g.IsGroup);
            Assert.Equal("Friends", g.DisplayName);
            // Members are sorted before comparing, so the check does not depend on the order the
            // store returns them in.
            Assert.Equal(new[] { alice, bob }, g.GroupMembers.OrderBy(m => m).ToArray());
            Assert.True(again.Core.Conversations.Conversations.ContainsKey(alice));
            Assert.Equal(new[] { "first", "second" }, again.Core.Conversations.GetDialogue(alice).Select(m => MessageBody.Extract(m).Body).ToArray());
        });
        again.Exit();
    }

    /// <summary>
    /// Text bodies of a dialogue in GetDialogue's order; messages for which MessageBody.Extract
    /// gives null are skipped rather than failing.
    /// </summary>
    static string[] Bodies(TestPhone phone, string bin) =>
        phone.Do(() => phone.Core.Conversations.GetDialogue(bin).Select(MessageBody.Extract).Where(x => x != null).Select(x => x.Body).ToArray());

    /// <summary>
    /// ReadState of the first message whose Text equals body; First throws when no message matches,
    /// which fails the caller.
    /// </summary>
    static Message.MessageState StateOf(TestPhone phone, string bin, string body) =>
        phone.Do(() => phone.Core.Conversations.GetDialogue(bin).First(m => Text(m) == body).ReadState);

    /// <summary>Contacts (roster, group members), conversations (unread) and their dialogues (order, states), as text.</summary>
    static string Snapshot(TestPhone phone) => phone.Do(() =>
    {
        // Every part is sorted by identifier, so two snapshots of the same state match whatever
        // order the store hands things back in.
        var core = phone.Core;
        // Stub contacts are left out, and a null member list prints as empty brackets, e.g. "[]"
        // for a plain contact.
        var lines = core.Contacts.AllContacts.Where(c => !c.IsStub).OrderBy(c => c.Identifier).Select(c =>
            $"contact {c.Identifier} {c.DisplayName} roster={c.IsInRoster} group={c.IsGroup} [{string.Join(",", (c.GroupMembers ?? new List<string>()).OrderBy(m => m))}]").ToList();
        foreach (var convo in core.Conversations.Conversations.Values.OrderBy(c => c.Identifier))
        {
            // Each conversation line is followed by its messages, ">" for outgoing and "<" for
            // incoming, each with its read state.
            lines.Add($"convo {convo.Identifier} unread={convo.IsUnread} last={convo.LastMessageString}/{convo.LastMessageReadState}");
            lines.AddRange(core.Conversations.GetDialogue(convo.Identifier).Select(m =>
                $"  {(m.Outgoing ? ">" : "<")} {Text(m)} {m.ReadState}"));
        }
        // An empty store gives the empty string, which the clear-all test expects after its
        // restart.
        return string.Join("\n", lines);
    });

    [Fact]
    public void SessionThroughTheServerComesBackAfterARestart()
    {
        // The using declaration disposes the server when the test ends, after every phone has
        // exited.
        using var server = StartServer();
        var a = new TestPhone(server);
        var b = new TestPhone(server);
        var c = new TestPhone(server);
        string ua = Unique("ra"), ub = Unique("rb"), uc = Unique("rc");
        // A jid is the node the registration returned plus the server's domain; Register also
        // authorizes the phone with it.
        string ja = a.Register(ua, "pw").Node + "@" + server.Domain;
        string jb = b.Register(ub, "pw").Node + "@" + server.Domain;
        string jc = c.Register(uc, "pw").Node + "@" + server.Domain;
        // c exits right after registering: it only gives the group a third member and stays
        // offline.
        c.Exit();
        // No messages are sent until the server sees both a and b connected.
        TestPhone.WaitFor(() => server.IsConnected(ua) && server.IsConnected(ub), "both online");

        a.Call(cb => a.Core.Contacts.AddFriend(jb, cb));
        Send(a, jb, "hello b");
        TestPhone.WaitFor(() => b.Do(() => b.Core.Conversations.GetConversation(ja) != null && b.Core.Conversations.GetDialogue(ja).Count == 1), "b receives");
        Send(b, ja, "hello a");
        // Reading a's chat at b is what brings "hello b" at a to Received, awaited below.
        b.Do(() => b.Core.Conversations.ReadConversation(ja));
        // CreateGroup answers with the new group's jid as the callback's AsyncState; null would
        // mean no group.
        string jg = a.Call(cb => a.Core.Groups.CreateGroup(cb, "Team", jb, jc)) as string;
        Assert.NotNull(jg);
        Send(a, jg, "hello team");
        // The waits must all pass before the snapshots, or the snapshots could catch messages
        // still changing state.
        TestPhone.WaitFor(() => StateOf(a, jb, "hello b") == Message.MessageState.Received, "read receipt at a");
        TestPhone.WaitFor(() => Bodies(a, jb).Length == 2 && StateOf(b, ja, "hello a") == Message.MessageState.Delivered, "b's reply delivered");
        TestPhone.WaitFor(() => b.Do(() => b.Core.Conversations.GetConversation(jg) != null) && Bodies(b, jg).Contains("hello team"), "group message at b");
        TestPhone.WaitFor(() => StateOf(a, jg, "hello team") == Message.MessageState.Delivered, "group message delivered at a");
        a.Do(() =>
        {
            // Two settings of different types, saved on a only, are read back from a2 after the
            // restart.
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Application_BubbleColor, "Lime");
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.ChatScreen_EnterKeySend, true);
        });
        // The snapshots hold both unread flags: b has read a's chat, not the group's.
        Assert.False(b.Do(() => b.Core.Conversations.Conversations[ja].IsUnread));
        Assert.True(b.Do(() => b.Core.Conversations.Conversations[jg].IsUnread));
        // The group's members are looked up by jid; the snapshots wait for those answers.
        foreach (var p in new[] { a, b })
            TestPhone.WaitFor(() => p.Do(() => !p.Core.Contacts.AllContacts.Any(x => x.IsStub)), "members resolved");
        // Both snapshots are taken before exiting, so they show what the running cores held, not
        // what was saved.
        string beforeA = Snapshot(a), beforeB = Snapshot(b);
        a.Exit();
        b.Exit();
        a.Do(IsolatedStorageSettings.Restart);

        var a2 = new TestPhone(server, a.Folder);
        var b2 = new TestPhone(server, b.Folder);
        // Equal snapshots mean teardown saved and launch loaded every contact, conversation,
        // unread flag and read state.
        Assert.Equal(beforeA, Snapshot(a2));
        Assert.Equal(beforeB, Snapshot(b2));
        a2.Do(() =>
        {
            Assert.Equal("Lime", FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Application_BubbleColor));
            Assert.Equal(true, FileSystemStorage.LoadSetting(FileSystemStorage.Setting.ChatScreen_EnterKeySend));
        });
        // b reads the group only now: its stored message still asks for the read receipt.
        b2.Do(() => b2.Core.Conversations.ReadConversation(jg));
        // The receipt reaches a2 only if b2's stored group message still carries its receipt
        // request.
        TestPhone.WaitFor(() => StateOf(a2, jg, "hello team") == Message.MessageState.Received, "read receipt after b's restart");
        a2.Exit();
        b2.Exit();

        // Right after a start, b blocks a before opening a's chat: the hidden chat keeps its dialogue.
        var b3 = new TestPhone(server, b.Folder);
        // Blocking happens straight after launch, before a's chat is opened.
        b3.Call(cb => b3.Core.Contacts.BlockContact(ja, cb));
        b3.Exit();
        var b4 = new TestPhone(server, b.Folder);
        // The blocked contact's dialogue is still stored and comes back whole at the next start.
        Assert.Equal(new[] { "hello b", "hello a" }, Bodies(b4, ja));
        b4.Exit();
    }

    /// <summary>Writes a file of the old format into the phone's store folder with the core's BinarySerializer.</summary>
    static void WriteLegacy(string folder, string path, Action<BinarySerializer> write)
    {
        // Stored paths use backslashes; splitting and rejoining them makes "core\\convos.bin"
        // folder/core/convos.bin on any platform.
        string file = Path.Combine(folder, Path.Combine(path.Split('\\')));
        // Parent folders such as core/convos are created first, since File.Create does not make
        // them.
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // File.Create replaces any existing file; the using declaration closes the stream once
        // write returns.
        using var stream = File.Create(file);
        write(new BinarySerializer(stream));
    }

    /// <summary>
    /// Brackets the body's writes in start and end section markers, the framing each record of the
    /// old files carries.
    /// </summary>
    static void Section(BinarySerializer w, Action body)
    {
        w.WriteStartSection();
        body();
        w.WriteEndSection();
    }

    [Fact]
    public void LegacyStoreIsConvertedOnLoad()
    {
        string me = "me@" + Domain, alice = "alice@" + Domain, bob = "bob@" + Domain, group = "g1@groups.fendelix.com";
        string folder = TestPhone.NewFolder();
        // One hour back, so every message time written below lies in the past.
        DateTime t0 = DateTime.Now.AddHours(-1);
        string longBody = new string('\u00e9', 12000); // 24000 UTF-8 bytes
        // The password is written in plain text; after loading, the setting holds its Sha1Hash.
        WriteLegacy(folder, "core\\credentials.bin", w => Section(w, () => { w.WriteString(me + "/CWP"); w.WriteString("secret"); }));
        // The conversation index: a count of 1, then the jid that names the dialogue file written
        // next.
        WriteLegacy(folder, "core\\convos.bin", w => { w.WriteInt(1); w.WriteString(alice); });
        WriteLegacy(folder, "core\\convos\\" + alice, w =>
        {
            // m1b's body is of a version the conversion doesn't read, so its section ends with unread fields.
            var messages = new[] { ("m1", true, "Received", 0, "hi alice", t0), ("m1b", true, "Received", 1, "two\nlines", t0.AddSeconds(30)),
                ("m2", false, "Delivered", 0, "hi me", t0.AddMinutes(1)), ("m3", false, "Delivered", 0, longBody, t0.AddMinutes(2)) };
            // Header section: jid, a file time, a flag and the message count, 4 here.
            Section(w, () => { w.WriteString(alice); w.WriteLong(t0.ToFileTime()); w.WriteBool(true); w.WriteInt(messages.Length); });
            foreach (var (uid, sent, state, version, body, at) in messages)
                Section(w, () =>
                {
                    // Each message gives uid, file time, state name and jid, then two opposite
                    // flags and an int before its nested body section.
                    w.WriteString(uid); w.WriteLong(at.ToFileTime()); w.WriteString(state); w.WriteString(alice);
                    w.WriteBool(sent); w.WriteBool(!sent); w.WriteInt(1);
                    Section(w, () => { w.WriteString("MessageBody"); w.WriteInt(version); w.WriteString(body); });
                });
        });
        WriteLegacy(folder, "core\\contacts.bin", w =>
        {
            // A long, then the contact count 2, then one section per contact.
            w.WriteLong(1234); w.WriteInt(2);
            Section(w, () =>
            {
                w.WriteString(alice); w.WriteString("Alice"); w.WriteString("alice"); w.WriteString("Alice"); w.WriteString("A");
                w.WriteBool(true); w.WriteBool(false); w.WriteBool(true); w.WriteBool(false);
            });
            Section(w, () =>
            {
                // The group writes null for the three name strings the plain contact fills, then
                // its member count 2 and both jids.
                w.WriteString(group); w.WriteString("Friends"); w.WriteString(null); w.WriteString(null); w.WriteString(null);
                w.WriteBool(true); w.WriteBool(true); w.WriteBool(false); w.WriteInt(2); w.WriteString(alice); w.WriteString(bob);
                w.WriteBool(false); w.WriteBool(false);
            });
        });
        WriteLegacy(folder, "core\\accountinfo.bin", w => Section(w, () =>
        {
            w.WriteString("me"); w.WriteString("me@mail.test"); w.WriteString("Me"); w.WriteString("Myself"); w.WriteBool(true); w.WriteString("");
        }));
        // Count 2, then jid/hash pairs: "42" is read back as 42L, and the pair with a null hash is
        // not kept.
        WriteLegacy(folder, "GroupPicHash", w => { w.WriteInt(2); w.WriteString(group); w.WriteString("42"); w.WriteString("g2"); w.WriteString(null); });

        var phone = new TestPhone(Offline, folder);
        phone.Do(() =>
        {
            Assert.Equal(me + "/CWP", FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Credentials_Jid));
            Assert.Equal(FormatHelper.Sha1Hash("secret"), FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Credentials_Password));
            Assert.Equal("me", FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Profile_Username));
            Assert.Equal(true, FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Profile_EmailConfirmed));
            Assert.Null(FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Profile_PhotoUrl));
            // After conversion the old credentials file is gone, checked through the core's own
            // file system.
            Assert.False(new Wp7FileSystem().FileExists("core\\credentials.bin"));
            var pics = FileSystemStorage.GetProfilePicGroupHashDataContext().AsDictionary();
            Assert.Equal(42L, pics[group]);
            Assert.False(pics.ContainsKey("g2"));
        });
        // Kept to compare against the next start, which must load the converted store and convert
        // nothing again.
        string converted = Snapshot(phone);
        phone.Do(() =>
        {
            Assert.Equal("Alice", phone.Core.Contacts.GetExistingContact(alice).DisplayName);
            Assert.True(phone.Core.Contacts.GetExistingContact(alice).IsBlocked);
            Assert.Equal(new[] { alice, bob }, phone.Core.Contacts.GetExistingContact(group).GroupMembers.OrderBy(m => m));
            Assert.True(phone.Core.Conversations.Conversations[alice].IsUnread);
        });
        // m1b is absent, and the 12000-character body comes back unchanged.
        Assert.Equal(new[] { "hi alice", "hi me", longBody }, Bodies(phone, alice));
        Assert.Equal(Message.MessageState.Received, StateOf(phone, alice, "hi alice"));
        phone.Exit();

        // Converted once: a restart loads the new store, with nothing converted twice.
        var again = new TestPhone(Offline, folder);
        Assert.Equal(converted, Snapshot(again));
        again.Exit();
    }

    /// <summary>Runs the action on the store folder before any phone starts there (a store of an older app version).</summary>
    static void OnStore(string folder, Action action)
    {
        // An exception thrown on the worker thread is caught and rethrown here, so it fails this
        // test instead of escaping on that thread.
        Exception failure = null;
        var thread = new Thread(() =>
        {
            // Set on a fresh thread, so the folder applies to the action's flow and leaves the
            // test thread's setting untouched.
            IsolatedStorageFile.RootFolder = folder;
            try { action(); } catch (Exception e) { failure = e; }
        });
        thread.Start();
        // Join comes before the failure check, so failure is set by the time it is read.
        thread.Join();
        if (failure != null) throw new Exception("writing the old store failed", failure);
    }

    /// <summary>Stored credentials, as after a login: without them LoadFromStorage starts from a clean store.</summary>
    static void StoreCredentials()
    {
        FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Credentials_Jid, "me@" + Domain + "/CWP");
        FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Credentials_Password, "hash");
    }

    [Fact]
    public void OldDatabasesMoveIntoTheStore()
    {
        string alice = "alice@" + Domain, group = "g1@groups.fendelix.com";
        string folder = TestPhone.NewFolder();
        OnStore(folder, () =>
        {
            StoreCredentials();
            // Each old database runs its storage thread and is force-saved before the action
            // returns, so its file is complete before a phone starts.
            var contactDb = FileSystemStorage.OpenDatabase<ContactDataContext>(FileSystemStorage.CONTACT_SQL);
            contactDb.StartStorageThread();
            contactDb.AddContact(Contact.CreateContact(alice, "alice", "Alice A", null, null, true, false));
            // A group with null members and null owner is a valid old row to move.
            contactDb.AddContact(Contact.CreateGroup(group, "Friends", null, false, null, true));
            contactDb.ForceSave(true);
            var messageDb = FileSystemStorage.OpenDatabase<MessageDataContext>(FileSystemStorage.MESSAGE_SQL);
            messageDb.StartStorageThread();
            // The conversation holds only "second" as its added message.
            var convo = new Conversation(alice, true);
            var second = Message.OutgoingTextMessage("second", alice, DateTime.Now);
            var first = Message.IncomingMessage(alice, alice, "m1", DateTime.Now.AddMinutes(-1));
            // "first" is incoming, so its text comes only from this attached MessageBody.
            first.Attachments.Assign(MessageBody.Create("m1", new MessageBody { Body = "first" }));
            convo.AddMessage(second, false);
            messageDb.AddConversations(new[] { convo });
            // The two messages go in opposite to their times, yet the expected dialogue is "first"
            // then "second".
            messageDb.AddMessage(second);
            messageDb.AddMessage(first);
            messageDb.ForceSave(true);
        });

        var phone = new TestPhone(Offline, folder);
        phone.Do(() =>
        {
            Assert.Equal("Alice A", phone.Core.Contacts.GetExistingContact(alice).DisplayName);
            Assert.True(phone.Core.Contacts.GetExistingContact(group).IsGroup);
            Assert.True(phone.Core.Conversations.Conversations.ContainsKey(alice));
            // Both old database files are gone from the folder once their contents have moved into
            // the store.
            Assert.False(File.Exists(Path.Combine(folder, "Contacts.sdf")));
            Assert.False(File.Exists(Path.Combine(folder, "Messages.sdf")));
        });
        Assert.Equal(new[] { "first", "second" }, Bodies(phone, alice));
        phone.Exit();
    }

    [Fact]
    public void ClearAllEmptiesTheStoreButTheEula()
    {
        string alice = "alice@" + Domain;
        var phone = new TestPhone(Offline);
        phone.Do(() =>
        {
            StoreCredentials();
            // The EULA flag is the one setting expected to survive the clear.
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Application_EulaAccepted, true);
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Profile_Username, "me");
            phone.Core.Contacts.AddUpdateContact(Contact.CreateContact(alice, "alice", "Alice A", null, null, true, false));
            phone.Core.Conversations.SendMessage(Message.OutgoingTextMessage("hello", alice, DateTime.Now));
            // Both managers save now, so the dialogues folder asserted below has files to be
            // cleared.
            phone.Core.Conversations.PrepareForBackground();
            phone.Core.Contacts.PrepareForBackground();
            // Opening the old message database creates Messages.sdf, so the clear must remove that
            // file too.
            FileSystemStorage.OpenDatabase<MessageDataContext>(FileSystemStorage.MESSAGE_SQL);
        });
        Assert.Contains(Path.Combine(phone.Folder, "dialogues"), Directory.GetDirectories(phone.Folder));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(phone.Folder, "dialogues")));
        Assert.True(File.Exists(Path.Combine(phone.Folder, "Messages.sdf")));

        // The app's log out (ViewModelLocator.Reset), with a message not saved yet; the store is looked
        // at when the clear is done, and again after the managers' teardown has saved.
        string[] left = null;
        phone.Do(() =>
        {
            phone.Core.Conversations.SendMessage(Message.OutgoingTextMessage("not saved yet", alice, DateTime.Now));
            // The handler lists every file at the moment of the clear, leaving out
            // __ApplicationSettings, which holds the EULA flag.
            phone.Core.OnClearAll += () => left = Directory.GetFiles(phone.Folder, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(phone.Folder, f)).Where(f => f != "__ApplicationSettings").ToArray();
            phone.Core.ClearAllAndTeardown();
        });
        // Nothing but the settings file was left when OnClearAll ran.
        Assert.Equal(new string[0], left);
        // No file mentions alice even after teardown ran, so the unsaved message was not written
        // back after the clear.
        Assert.Empty(Directory.GetFiles(phone.Folder, "*", SearchOption.AllDirectories).Where(f => File.ReadAllText(f).Contains(alice)));
        Assert.Empty(phone.Do(() => phone.Core.Conversations.GetDialogue(alice)));
        phone.Do(() =>
        {
            // The settings are reloaded before checking that only the EULA flag remains.
            IsolatedStorageSettings.Restart();
            Assert.Equal(true, FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Application_EulaAccepted));
            Assert.Null(FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Profile_Username));
            Assert.Null(phone.Storage.LoadCredentials());
        });
        // Nothing of the cleared session comes back at the next start.
        var again = new TestPhone(Offline, phone.Folder);
        // A new start on the same folder finds no contacts and no conversations.
        Assert.Equal("", Snapshot(again));
        again.Exit();
    }
}
