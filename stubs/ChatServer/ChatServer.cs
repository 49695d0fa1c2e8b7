// Stand-in for the chat service that the Fendelix client connects to (the chat stream on one
// port, pictures over HTTP on another). Written from what the client in this repository sends and
// expects (/work/shared/protocol.md is that contract); it keeps accounts, rosters, groups, offline
// stanzas and pictures in memory. Plain stream only (the client's UseTls=false); binds 127.0.0.1.
using System.Net;
using System.Net.Sockets;

namespace Fendelix.Server;

/// <summary>
/// The replacement chat server. <see cref="Start"/> binds the chat and HTTP ports on 127.0.0.1
/// (0 = any free port; the bound ones are in <see cref="ChatPort"/> and <see cref="HttpPort"/>).
/// A client reaches it with a ServerConfig of Address 127.0.0.1, Port ChatPort, UseTls false,
/// XmppDomain <see cref="Domain"/>, and the three URLs below.
/// </summary>
public sealed partial class ChatServer : IDisposable
{
    public const string DefaultDomain = "talk.chatservice.example";
    /// <summary>The group domain the client recognises group jids by (protocol.md §2.6).</summary>
    public const string GroupDomain = "groups.fendelix.com";

    internal readonly object Sync = new();

    readonly Dictionary<string, Account> _accounts = new();          // by jid
    readonly Dictionary<string, Group> _groups = new();              // by jid
    readonly Dictionary<string, List<ChatSession>> _online = new();  // a user's open connections, by jid
    readonly Dictionary<string, byte[]> _chatPictures = new();       // by content id
    readonly List<TcpListener> _chatListeners = new();
    PictureHttpServer _http;
    long _clock;
    volatile bool _stopped;

    public ChatServer() : this(DefaultDomain) { }

    public ChatServer(string domain)
    {
        Domain = domain;
    }

    /// <summary>The XMPP domain of user jids (the client's ServerConfig.XmppDomain).</summary>
    public string Domain { get; }
    public int ChatPort { get; private set; }
    public int HttpPort { get; private set; }

    public string HttpBaseUrl => "http://127.0.0.1:" + HttpPort;
    /// <summary>ServerConfig.ProfilePicUploadUrl.</summary>
    public string ProfilePicUploadUrl => HttpBaseUrl + "/profilepics";
    /// <summary>ServerConfig.ProfilePicDownloadUrl (the client never reads it).</summary>
    public string ProfilePicDownloadUrl => HttpBaseUrl + "/pics/";
    /// <summary>ServerConfig.ChatPicUploadUrl: the content id is appended.</summary>
    public string ChatPicUploadUrl => HttpBaseUrl + "/content/files/";

    /// <summary>Where the server reports; the console by default.</summary>
    public Action<string> Logger { get; set; } = Console.WriteLine;
    /// <summary>Also report every stanza in and out.</summary>
    public bool TraceStanzas { get; set; }

    /// <summary>The QoS polling interval handed to clients, in milliseconds.</summary>
    const long QosPollingIntervalMs = 60000;
    /// <summary>Offline stanzas handed out per QoS history batch.</summary>
    public int HistoryBatchSize { get; set; } = 25;
    /// <summary>Most members a group may have.</summary>
    public int MaxGroupSize { get; set; } = 9;

    /// <summary>When set, logins are told to come back after this many seconds (&lt;wait t&gt;).</summary>
    public int? BackoffSeconds { get; set; }
    /// <summary>When set, clients reporting an older version (&lt;k v&gt;) are refused with &lt;badver&gt;.</summary>
    public string MinimumClientVersion { get; set; }
    public string UpgradeMessage { get; set; } = "A newer version of Fendelix is required.";
    public string UpgradeLink { get; set; } = "http://127.0.0.1/upgrade";
    /// <summary>When set, logins on the main chat port are sent to this host and port (plain stream).</summary>
    public RedirectTarget Redirect { get; set; }

    public sealed record RedirectTarget(string Host, int Port, long TtlSeconds = 3600);

    /// <summary>Binds both ports on 127.0.0.1 and starts serving.</summary>
    public void Start(int chatPort, int httpPort)
    {
        ChatPort = Listen(chatPort, true);
        _http = new PictureHttpServer(this);
        HttpPort = _http.Start(httpPort);
        Log($"chat server for {Domain}: chat stream on 127.0.0.1:{ChatPort}, HTTP on 127.0.0.1:{HttpPort}");
    }

    /// <summary>
    /// Another chat port sharing all state, where no redirect applies (a target for
    /// <see cref="Redirect"/>). Returns the bound port.
    /// </summary>
    public int AddChatPort(int port)
    {
        int bound = Listen(port, false);
        Log($"extra chat port 127.0.0.1:{bound}");
        return bound;
    }

    int Listen(int port, bool main)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        lock (_chatListeners) _chatListeners.Add(listener);
        new Thread(() => AcceptLoop(listener, main)) { IsBackground = true, Name = "chat-accept" }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    void AcceptLoop(TcpListener listener, bool main)
    {
        while (!_stopped)
        {
            Socket socket;
            try { socket = listener.AcceptSocket(); }
            catch (Exception) { return; }
            socket.NoDelay = true;
            var session = new ChatSession(this, socket, main);
            new Thread(session.Run) { IsBackground = true, Name = "chat-session " + session.Remote }.Start();
        }
    }

    public void Stop()
    {
        if (_stopped) return;
        _stopped = true;
        lock (_chatListeners)
            foreach (var l in _chatListeners)
                l.Stop();
        _http?.Stop();
        List<ChatSession> sessions;
        lock (Sync) sessions = _online.Values.SelectMany(l => l).ToList();
        foreach (var s in sessions) s.Close();
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Test hook: drops the user's connections (user = jid, username or e-mail) as a lost network
    /// would. False if the user had none.
    /// </summary>
    public bool DropConnection(string user)
    {
        List<ChatSession> sessions;
        lock (Sync)
        {
            var account = FindUser(user);
            if (account == null || !_online.TryGetValue(account.Jid, out var list)) return false;
            sessions = list.ToList();
        }
        Log($"dropping the connection of {user}");
        foreach (var s in sessions) s.Abort();
        return sessions.Count > 0;
    }

    /// <summary>Test hook: whether the user has an open, logged-in connection.</summary>
    public bool IsConnected(string user)
    {
        lock (Sync)
        {
            var account = FindUser(user);
            return account != null && _online.TryGetValue(account.Jid, out var list) && list.Count > 0;
        }
    }

    /// <summary>Test hook: the &lt;device-id&gt; the user last registered or logged in with (null if none).</summary>
    public string DeviceIdOf(string user)
    {
        lock (Sync) return FindUser(user)?.DeviceId;
    }

    /// <summary>The user's connections that get stanzas live.</summary>
    List<ChatSession> LiveSessions(Account account) =>
        _online.TryGetValue(account.Jid, out var list) ? list.Where(s => s.Live && !s.IsClosed).ToList() : new List<ChatSession>();

    internal void Log(string line) => Logger?.Invoke(line);

    internal void Trace(string line)
    {
        if (TraceStanzas) Log(line);
    }

    /// <summary>Server time in Unix epoch milliseconds, strictly increasing, so roster timestamps order every change.</summary>
    internal long Clock()
    {
        lock (Sync)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _clock = Math.Max(_clock + 1, now);
            return _clock;
        }
    }

    /// <summary>A user by jid (resource ignored), username or e-mail.</summary>
    Account FindUser(string user)
    {
        if (user == null) return null;
        var byJid = FindByJid(user);
        if (byJid != null) return byJid;
        return _accounts.Values.FirstOrDefault(a =>
            string.Equals(a.Username, user, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a.Email, user, StringComparison.OrdinalIgnoreCase));
    }

    Account FindByJid(string jid)
    {
        var bare = BareJid(jid);
        return bare != null && _accounts.TryGetValue(bare, out var a) ? a : null;
    }

    static string BareJid(string jid)
    {
        if (jid == null) return null;
        int slash = jid.IndexOf('/');
        return slash >= 0 ? jid.Substring(0, slash) : jid;
    }

    static bool IsGroupJid(string jid) =>
        jid != null && jid.EndsWith("@" + GroupDomain, StringComparison.Ordinal);

    /// <summary>
    /// Answers &lt;k from p v&gt;: refuses (wait, badver, redir, noauth) and returns false, or opens
    /// the user's stream with &lt;k ok="1" ts&gt;. A user may be connected more than once (devices).
    /// </summary>
    internal bool OpenAuthorizedStream(ChatSession session, string from, string p, string version, bool mainPort)
    {
        if (BackoffSeconds is int wait)
        {
            Refuse(session, from, new El("wait").A("t", wait.ToString()), "backing off");
            return false;
        }
        if (MinimumClientVersion != null && CompareVersions(version, MinimumClientVersion) < 0)
        {
            // A node must separate </msg> and <link> or the client reads no link (§1.4.3).
            var badver = new El("badver").Add(new El("msg").Text(UpgradeMessage)).Raw(" ").Add(new El("link").Text(UpgradeLink));
            Refuse(session, from, badver, $"client version {version} is below {MinimumClientVersion}");
            return false;
        }
        if (mainPort && Redirect is { } r)
        {
            Refuse(session, from, new El("redir").A("host", r.Host).A("port", r.Port.ToString())
                .A("ttl", r.TtlSeconds.ToString()).A("tls", "0"), $"redirected to {r.Host}:{r.Port}");
            return false;
        }

        lock (Sync)
        {
            var account = FindByJid(from);
            string domain = BareJid(from)?.Split('@').ElementAtOrDefault(1);
            if (account == null || domain != Domain || p == null ||
                !string.Equals(account.PasswordHash, p, StringComparison.OrdinalIgnoreCase))
            {
                Refuse(session, from, new El("noauth"), account == null ? "unknown user" : "wrong password hash");
                return false;
            }
            session.Account = account;
            if (!_online.TryGetValue(account.Jid, out var list)) _online[account.Jid] = list = new List<ChatSession>();
            list.Add(session);
        }
        session.SendNow(new El("k").A("ok", "1").A("ts", Clock().ToString()).StartTag());
        Log($"[{session.Remote}] {from} logged in (client {version})");
        return true;
    }

    /// <summary>The error child must follow &lt;k ok="0"&gt; directly (§1.4.3); the connection is then closed.</summary>
    void Refuse(ChatSession session, string from, El reason, string why)
    {
        Log($"[{session.Remote}] refusing {from}: {why}");
        session.SendNow(new El("k").A("ok", "0").Add(reason).ToString());
    }

    static int CompareVersions(string a, string b)
    {
        var pa = (a ?? "").Split('.');
        var pb = b.Split('.');
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            int x = i < pa.Length && int.TryParse(pa[i], out var xi) ? xi : 0;
            int y = i < pb.Length && int.TryParse(pb[i], out var yi) ? yi : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    /// <summary>
    /// Forgets the connection and puts back, in order, what it was handed but did not acknowledge
    /// (unless another connection of the user has it).
    /// </summary>
    internal void SessionClosed(ChatSession session)
    {
        lock (Sync)
        {
            var account = session.Account;
            if (account == null) return;
            var others = new List<ChatSession>();
            if (_online.TryGetValue(account.Jid, out var list))
            {
                list.Remove(session);
                if (list.Count == 0) _online.Remove(account.Jid);
                others = list.Where(o => !o.IsClosed).ToList();
            }
            var back = session.InFlight.Where(d => !d.LiveOnly && !d.Acked && !others.Any(o => o.InFlight.Contains(d))).ToList();
            session.InFlight.Clear();
            account.Offline.InsertRange(0, back);
            if (!_stopped)
                Log($"[{session.Remote}] {account.Jid} disconnected" + (back.Count > 0 ? $", {back.Count} unacknowledged stanza(s) kept" : ""));
        }
    }
}
