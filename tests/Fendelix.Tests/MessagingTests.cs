/*
 * Each test drives one-to-one chat between phones made by NewUser, each with its own store, over
 * the shared test server. Messages go out through Send, and the tests then wait with
 * TestPhone.WaitFor until the peer's Received list or the sender's message ReadState catches up.
 * Phone state is read inside Phone.Do so that it is read on the phone's own thread. Exit and
 * Restart let a user go away and come back on the same store, to check stored history,
 * acknowledged stanzas and lasting deletions.
 */
using Fendelix.Phone.Core.Datatypes;
using Xunit;
using State = Fendelix.Phone.Core.Datatypes.Message.MessageState;

namespace Fendelix.Tests;

/// <summary>Issue 6: one-to-one messaging through the core and the chat server.</summary>
public sealed class MessagingTests : ChatServerTest
{
    /// <summary>The app's exit, and the server has seen the connection go.</summary>
    void Exit(TestPhone phone, User user)
    {
        phone.Exit();
        // Exit can return before the server notices the socket close, so without this wait a
        // following Send could still be relayed live instead of being stored for the next
        // connection.
        TestPhone.WaitFor(() => !_server.IsConnected(user.Jid), user.Jid + " gone from the server");
    }

    [Fact]
    public void TextReachesThePeerInOrderAndIsSent()
    {
        var a = NewUser("Alice");
        var b = NewUser("Bob");
        // ToList runs the lazy Select once, so the three sends happen here in order; enumerating
        // the bare query again would send them again.
        var sent = new[] { "one", "two", "three" }.Select(t => Send(a, b.Jid, t)).ToList();

        TestPhone.WaitFor(() => b.Received.Count == 3, "three messages on B");
        Assert.Equal(new[] { "one", "two", "three" }, b.Phone.Do(() => b.Received.Select(Text).ToArray()));
        Assert.All(b.Received, m => Assert.Equal(a.Jid, m.CorrespondentId));
        Assert.All(b.Received, m => Assert.Equal(a.Jid, m.BinId));
        // Uses >= rather than == because a delivered or read receipt may already have moved a
        // message past Sent in the enum's order before the check runs.
        TestPhone.WaitFor(() => a.Phone.Do(() => sent.All(m => m.ReadState >= State.Sent)), "A's messages sent");
    }

    [Fact]
    public void DeliveredThenReadReceiptsMoveTheSendersStates()
    {
        var a = NewUser("Alice");
        var b = NewUser("Bob");
        var m = Send(a, b.Jid, "hello");
        // Reads the conversation summary, so each step checks that the receipt updated the
        // conversation as well as the message.
        State LastOnA() => a.Phone.Do(() => a.Phone.Core.Conversations.GetConversation(b.Jid).LastMessageReadState);

        TestPhone.WaitFor(() => a.Phone.Do(() => m.ReadState) == State.Delivered, "delivered receipt on A");
        Assert.Equal(State.Delivered, LastOnA());
        TestPhone.WaitFor(() => b.Received.Count == 1, "message on B");

        // Reading B's conversation makes B send a read receipt, which moves A's message from
        // Delivered to Received.
        b.Phone.Do(() => b.Phone.Core.Conversations.ReadConversation(a.Jid));
        TestPhone.WaitFor(() => a.Phone.Do(() => m.ReadState) == State.Received, "read receipt on A");
        Assert.Equal(State.Received, LastOnA());
        Assert.Equal(State.Received, b.Phone.Do(() => b.Received.Single().ReadState));
    }

    [Fact]
    public void MessagesSentWhileThePeerIsAwayArriveOnceOnItsNextConnection()
    {
        _server.HistoryBatchSize = 2; // three stored messages take two history batches
        var a = NewUser("Alice");
        var b = NewUser("Bob");
        Exit(b.Phone, b);
        var sent = new[] { "one", "two", "three" }.Select(t => Send(a, b.Jid, t)).ToList();
        // Uses == here, because B is offline: the server stores the messages and gives no delivery
        // receipt, so they must stay at Sent.
        TestPhone.WaitFor(() => a.Phone.Do(() => sent.All(m => m.ReadState == State.Sent)), "A's messages sent");

        var again = Restart(b);
        string[] Dialogue(TestPhone p) => p.Do(() =>
        {
            // The lock keeps the dialogue steady while it is enumerated, since history batches
            // arriving on the connection can add to it at the same time.
            lock (p.Core.Conversations.DialogueLock)
                return p.Core.Conversations.GetDialogue(a.Jid).Select(Text).ToArray();
        });
        TestPhone.WaitFor(() => Dialogue(again).Length == 3, "history on B");
        Assert.Equal(new[] { "one", "two", "three" }, Dialogue(again));
        // Delivered receipts arrive only once B's new connection has taken the stored history.
        TestPhone.WaitFor(() => a.Phone.Do(() => sent.All(m => m.ReadState == State.Delivered)), "delivered receipts on A");

        // A live message after the history; B's read receipt then follows B's QoS acks on the wire.
        sent.Add(Send(a, b.Jid, "four"));
        TestPhone.WaitFor(() => Dialogue(again).Length == 4, "the live message on B");
        again.Do(() => again.Core.Conversations.ReadConversation(a.Jid));
        TestPhone.WaitFor(() => a.Phone.Do(() => sent.All(m => m.ReadState == State.Received)), "read receipts on A");

        // Acknowledged stanzas are not handed out again on the next connection.
        Exit(again, b);
        var third = Restart(b);
        Send(a, b.Jid, "five");
        // Waits for at least five rather than exactly five, so a redelivered duplicate still ends
        // the wait; the exact assert below then shows that earlier messages did not come back.
        TestPhone.WaitFor(() => Dialogue(third).Length >= 5, "the new message on B");
        Assert.Equal(new[] { "one", "two", "three", "four", "five" }, Dialogue(third));
    }

    [Fact]
    public void TypingShowsAndClearsWithTheTypersFirstName()
    {
        var a = NewUser("Alice");
        var b = NewUser("Bob");
        Send(a, b.Jid, "hi");
        TestPhone.WaitFor(() => b.Received.Count == 1, "message on B");
        // B must know A's contact before typing is checked, because IsTypingTyper shows the
        // typer's first name.
        TestPhone.WaitFor(() => b.Phone.Do(() => b.Phone.Core.Contacts.GetContact(a.Jid).FirstName) == "Alice", "A known on B");
        var onB = b.Phone.Do(() => b.Phone.Core.Conversations.GetConversation(a.Jid));
        var onA = a.Phone.Do(() => a.Phone.Core.Conversations.GetConversation(b.Jid));

        a.Phone.Do(() => a.Phone.Core.Conversations.UpdateAmTyping(onA, true));
        TestPhone.WaitFor(() => b.Phone.Do(() => onB.IsTyping), "typing on B");
        Assert.Equal("Alice", b.Phone.Do(() => onB.IsTypingTyper));

        a.Phone.Do(() => a.Phone.Core.Conversations.UpdateAmTyping(onA, false));
        TestPhone.WaitFor(() => !b.Phone.Do(() => onB.IsTyping), "typing cleared on B");
        Assert.Single(b.Received); // typing notices are not listed
    }

    [Fact]
    public void MessageToAnUnknownUserFails()
    {
        var a = NewUser("Alice");
        // Unique gives a username that was never registered, so the server rejects the message.
        string nobody = Unique("nobody") + "@" + _server.Domain;
        var m = Send(a, nobody, "anyone?");
        TestPhone.WaitFor(() => a.Phone.Do(() => m.ReadState) == State.Failed, "A's message failed");
        Assert.Equal(State.Failed, a.Phone.Do(() => a.Phone.Core.Conversations.GetConversation(nobody).LastMessageReadState));

        // The unknown jid's stub was dropped on the server's 202; the app starts again on the same
        // store, with the failed message's conversation.
        Exit(a.Phone, a);
        var again = Restart(a);
        // The Failed state was stored, so it comes back after a restart on the same store, even
        // though the unknown jid's stub was dropped.
        Assert.Equal(State.Failed, again.Do(() => again.Core.Conversations.GetConversation(nobody).LastMessageReadState));
    }

    [Fact]
    public void DeletedConversationLeavesStorageAndReopensOnANewMessage()
    {
        var a = NewUser("Alice");
        var b = NewUser("Bob");
        var old = Send(a, b.Jid, "old");
        TestPhone.WaitFor(() => b.Received.Count == 1, "message on B");
        // Read first: A's read receipt shows that B's QoS ack, written before it, reached the server.
        b.Phone.Do(() => b.Phone.Core.Conversations.ReadConversation(a.Jid));
        TestPhone.WaitFor(() => a.Phone.Do(() => old.ReadState) == State.Received, "read receipt on A");
        b.Phone.Do(() => b.Phone.Core.Conversations.DeleteConversation(a.Jid));
        // The deletion takes effect right away, before anything is sent to the server.
        Assert.False(b.Phone.Do(() => b.Phone.Core.Conversations.Conversations.ContainsKey(a.Jid)));
        Exit(b.Phone, b);

        var again = Restart(b);
        var conversations = again.Core.Conversations;
        Assert.False(again.Do(() => conversations.Conversations.ContainsKey(a.Jid)));
        // The old message does not come back as history after the restart, because B acknowledged
        // it before the deletion.
        Assert.Empty(again.Do(() => conversations.GetDialogue(a.Jid).ToList()));

        Send(a, b.Jid, "new");
        TestPhone.WaitFor(() => again.Do(() => conversations.Conversations.ContainsKey(a.Jid)), "conversation back on B");
        TestPhone.WaitFor(() => again.Do(() => conversations.GetDialogue(a.Jid).Count) == 1, "the new message on B");
        Assert.Equal("new", again.Do(() => Text(conversations.GetDialogue(a.Jid).Single())));
    }

    [Fact]
    public void UnreadCountsConversationsAndDropsWhenOneIsRead()
    {
        var a = NewUser("Alice");
        var c = NewUser("Carol");
        var b = NewUser("Bob");
        Send(a, b.Jid, "from a");
        Send(a, b.Jid, "again from a");
        Send(c, b.Jid, "from c");
        TestPhone.WaitFor(() => b.Received.Count == 3, "three messages on B");
        // Counts conversations, not messages: A's two texts make one unread conversation and C's
        // makes a second, so the count is 2.
        int Unread() => b.Phone.Do(() => b.Phone.Core.Conversations.UnreadConversations);
        Assert.Equal(2, Unread());

        b.Phone.Do(() => b.Phone.Core.Conversations.ReadConversation(a.Jid));
        // Reading A's conversation lowers the count at once, before any receipt has a chance to
        // return.
        Assert.Equal(1, Unread());
        Assert.False(b.Phone.Do(() => b.Phone.Core.Conversations.GetConversation(a.Jid).IsUnread));
    }
}
