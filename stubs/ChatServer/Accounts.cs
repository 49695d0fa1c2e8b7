// Stand-in for the chat service (see ChatServer.cs): IQ dispatch, and the account IQs — username
// and e-mail check, registration, login, profile, push token (protocol.md §2.3-2.4, §2.11-2.12, §4).
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Fendelix.Server;

public sealed partial class ChatServer
{
    const string NsCheckUnique = "fendelix:iq:check-unique";
    const string NsRegister = "jabber:iq:register";
    const string NsAuth = "jabber:iq:auth";
    const string NsProfile = "fendelix:iq:user-profile";
    const string NsPush = "fendelix:iq:push";
    const string NsQos = "fendelix:iq:QoS";
    const string NsRoster = "jabber:iq:roster";
    const string NsFriend = "fendelix:iq:friend";
    const string NsSuggest = "fendelix:iq:friend:suggest";
    const string NsMatching = "fendelix:iq:matching";
    const string NsGroups = "fendelix:groups:admin";

    static readonly Regex UsernameRule = new("^[A-Za-z0-9_.-]{2,20}$");
    static readonly Regex EmailRule = new("^[A-Za-z0-9_+.-]+@([A-Za-z0-9-]+[.])+[A-Za-z][A-Za-z]+$");

    /// <summary>Answers a client IQ (its ack is already written). Every IQ gets a result or an error.</summary>
    internal void HandleIq(ChatSession s, XElement iq)
    {
        string id = (string)iq.Attribute("id");
        if (id == null) return;
        var payload = iq.Elements().FirstOrDefault();
        string ns = payload?.Name.NamespaceName ?? "";
        string type = (string)iq.Attribute("type");

        lock (Sync)
        {
            if (s.Account == null)
            {
                switch (ns)
                {
                    case NsCheckUnique: CheckUnique(s, id, payload); break;
                    case NsRegister: Register(s, id, payload); break;
                    case NsAuth: Login(s, id, payload); break;
                    default: GenericError(s, id, 401, "auth", "Log in first"); break;
                }
                return;
            }

            var me = s.Account;
            switch (ns)
            {
                case NsQos: Qos(s, id, payload); break;
                case NsProfile: Profile(s, id, me, payload, type == "set"); break;
                case NsPush: me.PushToken = (string)payload.Element(XName.Get("t", NsPush)); Result(s, id); break;
                case NsRoster: Roster(s, id, me, payload); break;
                case NsFriend: Friend(s, id, me, payload); break;
                case NsSuggest: Suggest(s, id, me); break;
                case NsMatching: Matching(s, id, me, payload); break;
                case NsGroups: GroupAdmin(s, id, me, payload); break;
                case NsCheckUnique: CheckUnique(s, id, payload); break;
                default: Result(s, id); break;
            }
        }
    }

    /// <summary>A result; with no payload (an acknowledgement) it is the bare &lt;iq type="result" id="X"/&gt;.</summary>
    static void Result(ChatSession s, string id, El payload = null) =>
        s.Send(new El("iq").A("type", "result").A("id", id).Add(payload).ToString());

    static void Error(ChatSession s, string id, params El[] children) =>
        s.Send(new El("iq").A("type", "error").A("id", id).Open().Add(children.Where(c => c != null)).ToString());

    /// <summary>The generic error the client's base parser reads: code and text.</summary>
    static void GenericError(ChatSession s, string id, int code, string type, string text) =>
        Error(s, id, new El("error").A("code", code.ToString()).A("type", type).Add(new El("text").Text(text)));

    static string Child(XElement parent, string name) =>
        (string)parent?.Element(XName.Get(name, parent.Name.NamespaceName));

    static string Sha1Hex(string s) =>
        Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(s)));

    Account FindByUsername(string username) =>
        _accounts.Values.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));

    Account FindByEmail(string email) =>
        _accounts.Values.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

    void CheckUnique(ChatSession s, string id, XElement query)
    {
        var result = new El("query", NsCheckUnique).Open();
        string username = Child(query, "username");
        string email = Child(query, "email");
        if (username != null)
            result.Add(new El("username").A("is-unique", FindByUsername(username) == null ? "true" : "false").Text(username));
        if (email != null)
            result.Add(new El("email").A("is-unique", FindByEmail(email) == null ? "true" : "false").Text(email));
        Result(s, id, result);
    }

    /// <summary>The &lt;password hashed="true"&gt; text is the SHA-1 hex the client later puts in &lt;k p&gt;.</summary>
    static string PasswordHash(XElement query)
    {
        var password = query.Element(XName.Get("password", query.Name.NamespaceName));
        if (password == null) return null;
        return (string)password.Attribute("hashed") == "true" ? password.Value.ToLowerInvariant() : Sha1Hex(password.Value);
    }

    void Register(ChatSession s, string id, XElement query)
    {
        string email = Child(query, "email")?.Trim();
        string username = Child(query, "username")?.Trim();
        string hash = PasswordHash(query);
        if (username == null || !UsernameRule.IsMatch(username) || email == null || !EmailRule.IsMatch(email) || string.IsNullOrEmpty(hash))
        {
            Error(s, id, new El("query", NsRegister).Open(), new El("error").A("type", "modify").Add(new El("bad-request")));
            return;
        }
        if (FindByUsername(username) != null)
        {
            // The error must not directly follow <query> (RegistrationRequest.ParseErrorIq).
            Error(s, id, new El("query", NsRegister).Add(new El("username").Text(username)),
                new El("error").A("type", "modify").Add(new El("username-already-exists")));
            return;
        }
        if (FindByEmail(email) != null)
        {
            Error(s, id, new El("query", NsRegister).Add(new El("email").Text(email)),
                new El("error").A("type", "cancel").Add(new El("already-registered")));
            return;
        }

        string node = username.ToLowerInvariant();
        var account = new Account
        {
            Node = node,
            Jid = node + "@" + Domain,
            Username = username,
            Email = email,
            PasswordHash = hash,
            First = Child(query, "first") ?? "",
            Last = Child(query, "last") ?? "",
            DeviceId = Child(query, "device-id"),
            ProfileTs = Clock(),
        };
        _accounts[account.Jid] = account;
        Log($"registered {username} <{email}> as {account.Jid}");
        Result(s, id, new El("query", NsRegister).Add(new El("node").Text(node)));
    }

    /// <summary>What LoginRequest writes: &lt;query xmlns="jabber:iq:auth"&gt;&lt;username|email/&gt;&lt;password hashed/&gt;&lt;device-id/&gt;.</summary>
    void Login(ChatSession s, string id, XElement query)
    {
        string username = Child(query, "username");
        string email = Child(query, "email");
        Account account;
        if (email != null)
        {
            account = FindByEmail(email.Trim());
            if (account == null)
            {
                GenericError(s, id, 201, "auth", "This e-mail is not registered");
                return;
            }
        }
        else
        {
            account = username == null ? null : FindByUsername(username.Trim());
            if (account == null)
            {
                GenericError(s, id, 202, "auth", "This username is not registered");
                return;
            }
        }
        if (!string.Equals(PasswordHash(query), account.PasswordHash, StringComparison.Ordinal))
        {
            GenericError(s, id, 203, "auth", "Wrong password");
            return;
        }
        account.DeviceId = Child(query, "device-id") ?? account.DeviceId;
        Log($"login of {account.Username} accepted: node {account.Node}");
        Result(s, id, new El("query", NsAuth).Add(new El("node").Text(account.Node)));
    }

    void Profile(ChatSession s, string id, Account me, XElement query, bool set)
    {
        if (set)
        {
            string email = Child(query, "email");
            if (email != null)
            {
                email = email.Trim();
                var holder = FindByEmail(email);
                if (!EmailRule.IsMatch(email) || (holder != null && holder != me))
                {
                    GenericError(s, id, holder != null ? 201 : 103, "modify", holder != null ? "This e-mail is in use" : "Not a valid e-mail address");
                    return;
                }
                me.Email = email;
            }
            string first = Child(query, "first"), last = Child(query, "last");
            if (first != null) me.First = first;
            if (last != null) me.Last = last;
            if (first != null || last != null) me.ProfileTs = Clock();
            string preview = Child(query, "push-preview");
            if (preview != null) me.PushPreview = preview == "true";
            Result(s, id);
            return;
        }

        // Every field, so a profile get overwrites nothing with null; <pic> only when there is one.
        var result = new El("query", NsProfile)
            .Add(new El("email").A("confirmed", "false").Text(me.Email))
            .Add(NameElement("first", me.First))
            .Add(NameElement("last", me.Last))
            .Add(new El("username").Text(me.Username));
        if (me.Picture != null) result.Add(new El("pic").Text(PictureBase(me)));
        result.Add(new El("push-preview").Text(me.PushPreview ? "true" : "false"));
        Result(s, id, result);
    }

    /// <summary>&lt;first&gt;/&lt;last&gt;: an empty name is the empty element (&lt;last/&gt;).</summary>
    static El NameElement(string name, string value) =>
        string.IsNullOrEmpty(value) ? new El(name) : new El(name).Text(value);

    /// <summary>The base address of a user's picture; the client appends /thumb.jpg or /orig.jpg.</summary>
    internal string PictureBase(Account a) => HttpBaseUrl + "/pics/" + a.Node;
}
