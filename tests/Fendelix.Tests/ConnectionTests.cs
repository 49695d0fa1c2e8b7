using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Server;
using Xunit;
using static Fendelix.Tests.ChatServerTest;

namespace Fendelix.Tests;

public class ConnectionTests
{
    static string Jid(ChatServer server, TestPhone phone, string username) => phone.Register(username, "pw").Node + "@" + server.Domain;

    [Fact]
    public void StreamStartRefusalsHaveTheirEffects()
    {
        var log = new ConcurrentQueue<string>();
        using var server = StartServer(log.Enqueue);
        using var relay = new Relay(server.ChatPort);
        string user = Unique("w");
        var phone = new TestPhone(Relay.Config(server, relay));
        Jid(server, phone, user);
        TestPhone.WaitFor(() => log.Any(l => l.Contains(" logged in ")), "first connection");

        // <wait>, after a dropped connection: the refusal raises OnRequireBackoff with its seconds,
        // and the next attempt waits for them.
        var backoffs = new ConcurrentQueue<(long Seconds, DateTime At)>();
        var loggedIn = new ConcurrentQueue<DateTime>();
        server.Logger = line =>
        {
            log.Enqueue(line);
            if (line.Contains(" logged in ")) loggedIn.Enqueue(DateTime.UtcNow);
        };
        phone.Do(() => phone.Core.Network.OnRequireBackoff += s =>
        {
            server.BackoffSeconds = null;
            backoffs.Enqueue((s, DateTime.UtcNow));
        });
        server.BackoffSeconds = 1;
        relay.ServerDelayMs = 50;
        server.DropConnection(user);
        // The app asks for QoS (MainViewModel.RequestQoS, on a push) while the core waits to
        // reconnect; the refusal comes after the network's delay.
        TestPhone.WaitFor(() => phone.Do(() => !phone.Core.SessionStrategy.IsSessionOpen), "the drop seen");
        phone.Do(() => phone.Core.Conversations.RequestQos());
        TestPhone.WaitFor(() => !loggedIn.IsEmpty, "connection after the backoff");
        var backoff = Assert.Single(backoffs);
        Assert.Equal(1, backoff.Seconds);
        Assert.Single(log, l => l.Contains("backing off"));
        var next = Assert.Single(loggedIn);
        Assert.True(next - backoff.At >= TimeSpan.FromMilliseconds(990), "came back after " + (next - backoff.At));

        // <redir>: the client goes to the given host and port (where no redirect applies).
        int otherPort = server.AddChatPort(0);
        server.Redirect = new ChatServer.RedirectTarget("127.0.0.1", otherPort);
        server.DropConnection(user);
        TestPhone.WaitFor(() => server.IsConnected(user), "connection on the redirect's port");
        Assert.Single(log, l => l.Contains("redirected to 127.0.0.1:" + otherPort));

        // <badver>: message and link reach the app, and the client does not come back.
        string badVersion = null;
        phone.Do(() => phone.Core.Network.OnBadVersion += (message, link) => badVersion = message + " | " + link);
        server.MinimumClientVersion = "99.0";
        server.DropConnection(user);
        TestPhone.WaitFor(() => badVersion != null, "OnBadVersion");
        Assert.Equal(server.UpgradeMessage + " | " + server.UpgradeLink, badVersion);
        Thread.Sleep(600);
        Assert.Single(log, l => l.Contains("is below 99.0"));
        Assert.False(server.IsConnected(user));
        phone.Exit();

        // <noauth> (a server that doesn't know the stored account): everything is cleared and the
        // core torn down; nothing of the session comes back at the next start.
        var otherLog = new ConcurrentQueue<string>();
        using var other = StartServer(otherLog.Enqueue);
        var again = new TestPhone(other, phone.Folder);
        TestPhone.WaitFor(() => again.Do(() => again.Storage.LoadCredentials() == null && !again.Core.IsAuthorized), "clear all and teardown");
        Thread.Sleep(300);
        Assert.Single(otherLog, l => l.Contains("refusing") && l.Contains("unknown user"));
        var restarted = new TestPhone(other, phone.Folder);
        restarted.Do(() =>
        {
            Assert.Null(restarted.Storage.LoadCredentials());
            Assert.Empty(restarted.Core.Contacts.AllContacts);
            Assert.Empty(restarted.Core.Conversations.Conversations);
        });
        restarted.Exit();
    }

    [Fact]
    public void LostConnectionResendsWhatHadNoAck()
    {
        var log = new ConcurrentQueue<string>();
        using var server = StartServer(log.Enqueue);
        server.TraceStanzas = true;
        using var relay = new Relay(server.ChatPort);
        var a = new TestPhone(Relay.Config(server, relay));
        var b = new TestPhone(server);
        string ua = Unique("la"), ub = Unique("lb");
        string ja = Jid(server, a, ua), jb = Jid(server, b, ub);
        TestPhone.WaitFor(() => server.IsConnected(ua) && server.IsConnected(ub), "both online");
        a.Call(cb => a.Core.Contacts.AddFriend(jb, cb));

        // The server gets the message and acks it, but the ack never reaches a.
        relay.MuteServer();
        var message = Message.OutgoingTextMessage("only once", jb, DateTime.Now);
        a.Do(() => a.Core.Conversations.SendMessage(message));
        TestPhone.WaitFor(() => b.Do(() => b.Core.Conversations.GetConversation(ja) != null), "b receives");
        Assert.Equal(Message.MessageState.Connecting, a.Do(() => message.ReadState));

        server.DropConnection(ua);
        TestPhone.WaitFor(() => a.Do(() => message.ReadState) >= Message.MessageState.Sent, "ack of the resent message");
        // Written twice with the same id (once per connection); the server routed it once.
        Assert.Equal(2, log.Count(l => l.Contains("<- <message ") && l.Contains("id=\"" + message.Uid + "\"")));
        TestPhone.WaitFor(() => log.Any(l => l.Contains("duplicate stanza " + message.Uid)), "the resend seen as a duplicate");
        Assert.Equal(new[] { "only once" }, b.Do(() => b.Core.Conversations.GetDialogue(ja).Select(Text).ToArray()));

        // A text sent just as the connection drops goes out once, on the next connection.
        var texts = new List<string> { "only once" };
        for (int i = 0; i < 10; i++)
        {
            server.DropConnection(ua);
            texts.Add("dropped " + i);
            var text = Send(a, jb, texts[^1]);
            TestPhone.WaitFor(() => a.Do(() => text.ReadState) >= Message.MessageState.Sent, "ack of the text sent at drop " + i);
        }
        TestPhone.WaitFor(() => b.Do(() => b.Core.Conversations.GetDialogue(ja).Count) >= texts.Count, "b receives the texts");
        Thread.Sleep(300);
        Assert.Equal(texts, b.Do(() => b.Core.Conversations.GetDialogue(ja).Select(Text).ToList()));
        a.Exit();
        b.Exit();
    }

    [Fact]
    public void FailedLookupOfAnUnknownJidWaitsForTheNextSession()
    {
        var log = new ConcurrentQueue<string>();
        using var server = StartServer(log.Enqueue);
        server.TraceStanzas = true;
        // The server fails the lookup with an error the client has no code for (not 202).
        using var relay = new Relay(server.ChatPort, text => text.Replace("<item-not-found/>", "<internal-server-error/>"));
        var phone = new TestPhone(Relay.Config(server, relay));
        string user = Unique("u");
        Jid(server, phone, user);
        // After the first roster sync, which asks for the stubs again too.
        TestPhone.WaitFor(() => phone.Do(() => phone.Core.Contacts.LastUpdatedTimestamp) > 0, "first roster sync");
        string ghost = Unique("ghost") + "@" + server.Domain;
        int Lookups() => log.Count(l => l.Contains("<- <iq ") && l.Contains("jid=\"" + ghost + "\""));

        phone.Do(() => phone.Core.Contacts.GetContact(ghost));
        TestPhone.WaitFor(() => Lookups() > 0, "the lookup");
        Thread.Sleep(1500);
        Assert.Equal(1, Lookups());
        Assert.True(phone.Do(() => phone.Core.Contacts.GetExistingContact(ghost).IsStub));

        // The stub is asked for again on the next session.
        server.DropConnection(user);
        TestPhone.WaitFor(() => Lookups() >= 2, "the lookup on the next session");
        phone.Exit();
    }

    [Fact]
    public void StreamAnswerSetsServerTime()
    {
        var log = new ConcurrentQueue<string>();
        using var server = StartServer(log.Enqueue);
        var skew = TimeSpan.FromHours(5);
        // The server's clock as the phones see it: 5 hours ahead of this machine's.
        using var relay = new Relay(server.ChatPort, text => Regex.Replace(text, "<k ok=\"1\" ts=\"(\\d+)\"",
            m => "<k ok=\"1\" ts=\"" + (long.Parse(m.Groups[1].Value) + (long)skew.TotalMilliseconds) + "\""));
        long offsetBefore = ServerTime.Offset;
        try
        {
            var a = new TestPhone(Relay.Config(server, relay));
            var b = new TestPhone(Relay.Config(server, relay));
            int received = 0;
            a.Do(() => a.Core.Network.OnServerTimeReceived += () => Interlocked.Increment(ref received));
            Jid(server, a, Unique("ta"));
            string jb = Jid(server, b, Unique("tb"));
            TestPhone.WaitFor(() => received > 0, "OnServerTimeReceived");
            Assert.InRange(ServerTime.Offset, skew.TotalMilliseconds - 5000, skew.TotalMilliseconds + 5000);
            Assert.InRange(a.Do(() => a.Core.Network.CurrentServerTime), DateTime.Now + skew - TimeSpan.FromSeconds(5), DateTime.Now + skew + TimeSpan.FromSeconds(5));

            // A message made with server time (as the app makes them) carries it to the other side.
            var message = Send(a, jb, "what time is it");
            string ja = a.Do(() => a.Core.Credentials.Jid.Identifier);
            TestPhone.WaitFor(() => b.Do(() => b.Core.Conversations.GetConversation(ja) != null && b.Core.Conversations.GetDialogue(ja).Count > 0), "b receives");
            var got = b.Do(() => b.Core.Conversations.GetDialogue(ja)[0]);
            Assert.InRange(got.Timestamp, message.Timestamp.AddSeconds(-1), message.Timestamp.AddSeconds(1));
            Assert.True(got.Timestamp > DateTime.Now + skew - TimeSpan.FromSeconds(10));
            a.Exit();
            b.Exit();
        }
        finally
        {
            ServerTime.SetOffset(offsetBefore);
        }
    }

    /// <summary>
    /// Test-side TCP relay in front of the server's chat port: forwards both ways, lets a test edit
    /// what the server sends (Latin-1 text, so bytes stay as they are), delay it (a slow network),
    /// or drop it on the connections open at the time (MuteServer: their acks never reach the phone).
    /// </summary>
    sealed class Relay : IDisposable
    {
        readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        readonly int _target;
        readonly Func<string, string> _rewrite;
        readonly List<Pair> _pairs = new();

        sealed class Pair
        {
            public Socket Phone, Server;
            public volatile bool Muted;
        }

        public Relay(int target, Func<string, string> rewrite = null)
        {
            _target = target;
            _rewrite = rewrite;
            _listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "relay-accept" }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public volatile int ServerDelayMs;

        public static ServerConfig Config(ChatServer server, Relay relay) =>
            new ServerConfig("Relay", "127.0.0.1", relay.Port, false, server.Domain,
                server.ProfilePicUploadUrl, server.ProfilePicDownloadUrl, server.ChatPicUploadUrl);

        public void MuteServer()
        {
            lock (_pairs)
                foreach (var p in _pairs)
                    p.Muted = true;
        }

        void Accept()
        {
            while (true)
            {
                Socket phone;
                try { phone = _listener.AcceptSocket(); }
                catch (Exception) { return; }
                var server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                server.Connect(IPAddress.Loopback, _target);
                var pair = new Pair { Phone = phone, Server = server };
                lock (_pairs) _pairs.Add(pair);
                Pump(pair, phone, server, false);
                Pump(pair, server, phone, true);
            }
        }

        void Pump(Pair pair, Socket from, Socket to, bool fromServer) => new Thread(() =>
        {
            var buffer = new byte[8192];
            try
            {
                int n;
                while ((n = from.Receive(buffer)) > 0)
                {
                    if (fromServer && pair.Muted) continue;
                    if (fromServer && ServerDelayMs > 0) Thread.Sleep(ServerDelayMs);
                    var bytes = buffer[..n];
                    if (fromServer && _rewrite != null) bytes = Encoding.Latin1.GetBytes(_rewrite(Encoding.Latin1.GetString(bytes)));
                    to.Send(bytes);
                }
            }
            catch (Exception) { }
            from.Close();
            to.Close();
        }) { IsBackground = true, Name = "relay-pump" }.Start();

        public void Dispose()
        {
            _listener.Stop();
            lock (_pairs)
                foreach (var p in _pairs)
                {
                    p.Phone.Close();
                    p.Server.Close();
                }
        }
    }
}
