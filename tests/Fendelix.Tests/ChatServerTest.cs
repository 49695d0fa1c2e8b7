using System.Collections.Concurrent;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;
using Fendelix.Server;
using Xunit;

namespace Fendelix.Tests;

/// <summary>
/// What the tests against an in-process chat server share: a server of their own on free ports
/// (per test class instance, so per test), the phones started on it (all exited, then the server
/// stopped, at Dispose), users made on new phones, and the static helpers.
/// </summary>
public abstract class ChatServerTest : IDisposable
{
    protected const string Password = "secret";
    protected readonly ChatServer _server = StartServer();
    protected readonly List<TestPhone> _phones = new();

    public void Dispose()
    {
        foreach (var p in _phones) p.Exit();
        _server.Stop();
    }

    /// <summary>A chat server started on free ports, logging to the logger (none when null).</summary>
    public static ChatServer StartServer(Action<string> logger = null)
    {
        var server = new ChatServer { Logger = logger };
        server.Start(0, 0);
        return server;
    }

    /// <summary>The name with a unique tail of hex digits.</summary>
    public static string Unique(string name, int length = 8) => name + Guid.NewGuid().ToString("N")[..length];

    /// <summary>Sends a text message as the app makes one (stamped with the server's time); returns it.</summary>
    public static Message Send(TestPhone from, string to, string text) => from.Do(() =>
    {
        var m = Message.OutgoingTextMessage(text, to, from.Core.Network.CurrentServerTime);
        from.Core.Conversations.SendMessage(m);
        return m;
    });

    public static string Text(Message m) => MessageBody.Extract(m)?.Body;

    /// <summary>A user's phone, its jid and username, and the messages it receives.</summary>
    protected record User(TestPhone Phone, string Jid, string Username, ConcurrentQueue<Message> Received)
    {
        public IContactManager Contacts => Phone.Core.Contacts;
        public Contact Get(string jid) => Phone.Do(() => Contacts.GetExistingContact(jid));
    }

    protected static Message Send(User from, string to, string text) => Send(from.Phone, to, text);

    /// <summary>
    /// A new phone on the server whose user is registered with a unique username from the first
    /// name (or, given a username, logged in), once its stream-init QoS has come back. The phone's
    /// events in <paramref name="subscribe"/> are subscribed (on the phone) before it signs in.
    /// </summary>
    protected User NewUser(string first, string username = null, string last = "Last", Action<TestPhone> subscribe = null)
    {
        var phone = new TestPhone(_server);
        _phones.Add(phone);
        var received = new ConcurrentQueue<Message>();
        var streamUp = new ManualResetEventSlim();
        phone.Do(() =>
        {
            phone.Core.Conversations.OnMessageReceived += (qosId, convo, m, blocked) => received.Enqueue(m);
            phone.Core.Conversations.OnStreamInitQosReturned += streamUp.Set;
            subscribe?.Invoke(phone);
        });
        string node;
        if (username == null)
        {
            username = Unique(first.ToLowerInvariant());
            node = phone.Register(username, Password, first: first, last: last).Node;
        }
        else
        {
            node = phone.Login(username, Password).Node;
        }
        Assert.NotNull(node);
        Assert.True(streamUp.Wait(15000), "stream-init QoS did not come back");
        return new User(phone, node + "@" + _server.Domain, username, received);
    }

    /// <summary>The app started again on the user's store (it logs in with the stored credentials).</summary>
    protected TestPhone Restart(User user)
    {
        var phone = new TestPhone(_server, user.Phone.Folder);
        _phones.Add(phone);
        return phone;
    }
}
