/*
 * Checks the account flows (registration, the username check, login, profile fetch and changes,
 * staying logged in across a restart, and log out or refused credentials) against one chat server
 * shared by every test in the class. Each test drives one or more TestPhone instances and checks
 * both the phone's state and what the server records. A phone gets a fresh store folder unless it
 * is given an earlier phone's folder. Exiting a phone and building a new one on the same folder
 * acts as an app restart.
 */
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Stanzas;
using Fendelix.Phone.Core.Stanzas.Outgoing;
using Fendelix.Phone.Core.Storage;
using Fendelix.Server;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Info;
using Xunit;

namespace Fendelix.Tests;

/// <summary>The account jobs (issue 3): register, username check, log in, profile, stay logged in, log out / no auth.</summary>
public class AccountTests : IClassFixture<AccountTests.Server>
{
    public sealed class Server : IDisposable
    {
        /// <summary>
        /// Started once for the whole class and disposed after its last test, so every test sees
        /// users left by the others and must use names of its own.
        /// </summary>
        public readonly ChatServer Chat = ChatServerTest.StartServer();
        public void Dispose() => Chat.Dispose();
    }

    const string Password = "secret1";
    readonly ChatServer _server;

    public AccountTests(Server server) => _server = server.Chat;

    /// <summary>
    /// Every user name comes from here so that tests sharing the one server never register the same
    /// name.
    /// </summary>
    static string NewName(string prefix) => ChatServerTest.Unique(prefix, 10);

    /// <summary>Registers a user on a phone of its own and leaves it (its stream closed).</summary>
    string RegisteredUser(string prefix)
    {
        string name = NewName(prefix);
        using var phone = new TestPhone(_server);
        Assert.Equal(RegistrationRequest.STATUS_SUCCESS, phone.Register(name, Password).Status);
        return name;
    }

    static object Setting(TestPhone phone, FileSystemStorage.Setting setting) =>
        phone.Do(() => FileSystemStorage.LoadSetting(setting));

    /// <summary>The phone's DeviceUniqueId on the store folder, as the phone on it reads it.</summary>
    static byte[] DeviceUniqueId(string folder)
    {
        // The id is filled in inside the run and read after it returns.
        byte[] id = null;
        // Running on a captured context keeps the RootFolder set inside it from flowing back out,
        // so the test's own store stays unchanged while the id is computed for the given folder.
        ExecutionContext.Run(ExecutionContext.Capture(), _ =>
        {
            IsolatedStorageFile.RootFolder = folder;
            id = (byte[])DeviceExtendedProperties.GetValue("DeviceUniqueId");
        }, null);
        return id;
    }

    [Fact]
    public void RegisterAuthorizesANewUserAndRefusesATakenNameOrEmail()
    {
        string name = NewName("reg");
        // A phone whose id has a byte under 16 (most have one): the server gets two hex digits a byte.
        string folder = Enumerable.Range(0, 100).Select(_ => TestPhone.NewFolder()).First(f => DeviceUniqueId(f).Any(b => b < 16));
        using var phone = new TestPhone(_server, folder);
        var request = phone.Register(name, Password);
        Assert.Equal(RegistrationRequest.STATUS_SUCCESS, request.Status);
        Assert.False(string.IsNullOrEmpty(request.Node));
        Assert.True(phone.Core.IsAuthorized);
        TestPhone.WaitFor(() => _server.IsConnected(name), "the registered user's stream");
        // The server must have stored the id as lowercase hex, two digits per byte.
        Assert.Equal(Convert.ToHexStringLower(DeviceUniqueId(folder)), _server.DeviceIdOf(name));

        using var other = new TestPhone(_server);
        // The email here is fresh, so only the name can clash.
        var takenName = other.Register(name, Password, NewName("m") + "@mail.test");
        Assert.Equal(OutgoingXmppStanza.STATE_EXCEPTION, takenName.State);
        Assert.Equal(RegistrationRequest.ERROR_CODE_USERNAME_TAKEN, takenName.ErrorCode);
        Assert.Equal(name, takenName.ErrorContext);

        var takenEmail = other.Register(NewName("reg"), Password, name + "@mail.test");
        Assert.Equal(OutgoingXmppStanza.STATE_EXCEPTION, takenEmail.State);
        Assert.Equal(RegistrationRequest.ERROR_CODE_EMAIL_TAKEN, takenEmail.ErrorCode);
        Assert.Equal(name + "@mail.test", takenEmail.ErrorContext);
        // Neither refused registration may authorize the second phone.
        Assert.False(other.Core.IsAuthorized);
    }

    [Fact]
    public void UsernameCheckTellsAFreeNameFromATakenOne()
    {
        string taken = RegisteredUser("chk");
        using var phone = new TestPhone(_server);

        // As LoginViewModel.CheckUsernameUniqueness sends it, on the pre-auth stream.
        UniquenessCheckRequest Check(string username) => (UniquenessCheckRequest)phone.Call(cb =>
        {
            var request = new UniquenessCheckRequest(username, UniquenessCheckRequest.CHECK_USERNAME);
            // The handler is attached before the stanza is sent, so a quick answer cannot be
            // missed. It completes on either a response or an exception, so Call does not wait on
            // a failed check.
            request.OnStateChanged += (stanza, args) =>
            {
                if (args.NewState == OutgoingXmppStanza.STATE_RESPONDED || args.NewState == OutgoingXmppStanza.STATE_EXCEPTION)
                    cb(new RequestAsyncResult(request));
            };
            phone.Core.Network.SendStanza(request);
        });

        var free = Check(NewName("free"));
        Assert.Equal(OutgoingXmppStanza.STATE_RESPONDED, free.State);
        Assert.True(free.IsUnique);
        var used = Check(taken);
        Assert.Equal(OutgoingXmppStanza.STATE_RESPONDED, used.State);
        Assert.False(used.IsUnique);
    }

    [Fact]
    public void LoginAuthorizesWithTheRightPasswordOnly()
    {
        string name = RegisteredUser("log");
        using var phone = new TestPhone(_server);

        // All three refusals happen on one phone, which must stay unauthorized through them and
        // can still log in afterwards.
        var wrong = phone.Login(name, "wrong-password");
        Assert.Equal(OutgoingXmppStanza.STATE_EXCEPTION, wrong.State);
        Assert.Equal(LoginRequest.ERROR_CODE_WRONG_PASSWORD, wrong.ErrorCode);

        string unknown = NewName("nobody");
        var noUser = phone.Login(unknown, Password);
        Assert.Equal(LoginRequest.ERROR_CODE_USERNAME_NOT_REGISTERED, noUser.ErrorCode);
        Assert.Equal(unknown, noUser.ErrorContext);
        var noEmail = phone.Login(unknown + "@mail.test", Password);
        Assert.Equal(LoginRequest.ERROR_CODE_EMAIL_NOT_REGISTERED, noEmail.ErrorCode);
        Assert.Equal(unknown + "@mail.test", noEmail.ErrorContext);
        Assert.False(phone.Core.IsAuthorized);

        var right = phone.Login(name, Password);
        Assert.Equal(OutgoingXmppStanza.STATE_RESPONDED, right.State);
        Assert.True(phone.Core.IsAuthorized);
        TestPhone.WaitFor(() => _server.IsConnected(name), "the logged-in user's stream");
    }

    [Fact]
    public void ProfileIsFetchedAfterAuthorizationAndChangesReachTheServer()
    {
        string name = NewName("prof"), email = name + "@mail.test", newEmail = NewName("new") + "@mail.test";
        string otherEmail = RegisteredUser("prof") + "@mail.test";
        using var phone = new TestPhone(_server);
        phone.Register(name, Password, email, "Ann", "Lee");
        var profile = phone.Core.Account.Profile;
        // The profile arrives some time after authorization, so the test waits until its Username
        // is filled in before reading the other fields.
        TestPhone.WaitFor(() => phone.Do(() => profile.Username) == name, "the profile fetch");
        phone.Do(() =>
        {
            // After registration the email is not yet confirmed and push previews default to on.
            Assert.Equal(("Ann", "Lee", email, false, true),
                (profile.FirstName, profile.LastName, profile.Email, profile.EmailConfirmed, profile.PushPreview));
        });

        // The server acknowledges each change with a bare <iq type="result" id="..."/>.
        Assert.Equal("Bea Moe", phone.Call(cb => phone.Core.Account.ChangeName("Bea", "Moe", cb)));
        Assert.Equal(newEmail, phone.Call(cb => phone.Core.Account.ChangeEmail(newEmail, cb)));
        Assert.Equal(false, phone.Call(cb => phone.Core.Account.ChangePreview(false, cb)));
        // Changing to an email another user already has must fail with code 201 and leave the
        // profile's email as it was.
        var inUse = phone.Request(cb => phone.Core.Account.ChangeEmail(otherEmail, cb));
        Assert.False(inUse.IsCompleted);
        Assert.Equal(201, inUse.ErrorCode);
        Assert.Equal(newEmail, phone.Do(() => profile.Email));
        // The new first name must also be in the phone's stored settings, not only in the
        // in-memory profile.
        Assert.Equal("Bea", Setting(phone, FileSystemStorage.Setting.Profile_FirstName));

        // Another device on its own store gets the changed profile from the server.
        using var other = new TestPhone(_server);
        // This device has its own store, so whatever its profile shows could only have come from
        // the server, including preview off.
        other.Login(name, Password);
        var fetched = other.Core.Account.Profile;
        TestPhone.WaitFor(() => other.Do(() => fetched.Username) == name, "the other device's profile fetch");
        other.Do(() =>
        {
            Assert.Equal(("Bea", "Moe", newEmail, false, false),
                (fetched.FirstName, fetched.LastName, fetched.Email, fetched.EmailConfirmed, fetched.PushPreview));
        });

        // An empty last name comes back in the profile as the empty element <last/>.
        Assert.Equal("Bea ", phone.Call(cb => phone.Core.Account.ChangeName("Bea", "", cb)));
        other.Do(() => other.Core.Account.RequestUpdates());
        TestPhone.WaitFor(() => other.Do(() => fetched.LastName) == "", "the other device's profile with the empty last name");
        Assert.Equal("Bea", other.Do(() => fetched.FirstName));
    }

    [Fact]
    public void StoredCredentialsAuthorizeTheNextStartWithoutALogin()
    {
        string name = NewName("stay");
        // Not disposed with using, because it is exited explicitly and its folder is reused for
        // the restart.
        var phone = new TestPhone(_server);
        string node = phone.Register(name, Password).Node;
        TestPhone.WaitFor(() => _server.IsConnected(name), "the first start's stream");
        // StartsWith, because the stored JID may carry more text after node@domain.
        Assert.StartsWith(node + "@" + _server.Domain, (string)Setting(phone, FileSystemStorage.Setting.Credentials_Jid));
        phone.Exit();
        TestPhone.WaitFor(() => !_server.IsConnected(name), "the stream to close at exit");

        // Taken before the restarted phone starts, so any core log line written by that start has
        // a time at or after it; the 1 ms slack covers a line stamped in the same instant.
        var restart = DateTime.Now.TimeOfDay;
        using var again = new TestPhone(_server, phone.Folder);
        Assert.True(again.Core.IsAuthorized);
        Assert.Equal(node, again.Core.Credentials.Jid.Node);
        TestPhone.WaitFor(() => _server.IsConnected(name), "the restarted phone's stream");

        // The core's lines go to the debug log: the hour's file under logging\ in the app's store,
        // in the logger's format, from the core's loggers (a full file starts over, so any of their
        // lines since the restart will do).
        bool LoggedSinceRestart() => Directory.GetFiles(Path.Combine(TestPhone.LogFolder, "logging"), "wp7logger-*.txt")
            .SelectMany(File.ReadLines)
            .Select(line => System.Text.RegularExpressions.Regex.Match(line, @"^(\d\d:\d\d:\d\d\.\d{3}) (Error|Warn|Info|Debug|Verbose)/(?!All\t)\w+\t: "))
            .Any(m => m.Success && TimeSpan.Parse(m.Groups[1].Value) >= restart - TimeSpan.FromMilliseconds(1));
        TestPhone.WaitFor(LoggedSinceRestart, "the restarted start's lines in the log");
    }

    [Fact]
    public void LogOutAndRefusedCredentialsClearTheStoreButKeepTheEula()
    {
        string name = NewName("out");
        var phone = new TestPhone(_server);
        phone.Register(name, Password);
        TestPhone.WaitFor(() => _server.IsConnected(name), "the stream");
        TestPhone.WaitFor(() => Setting(phone, FileSystemStorage.Setting.Profile_Username) != null, "the profile");
        var jid = (string)Setting(phone, FileSystemStorage.Setting.Credentials_Jid);
        phone.Do(() =>
        {
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Application_EulaAccepted, true);
            phone.Core.Conversations.SendMessage(Message.OutgoingTextMessage("hi", "x@" + _server.Domain, DateTime.Now));
        });

        // Log out (ViewModelLocator.Reset).
        phone.Do(phone.Core.ClearAllAndTeardown);
        AssertCleared(phone, "log out");
        TestPhone.WaitFor(() => !_server.IsConnected(name), "the stream to close at log out");

        // Stored credentials the server refuses (<noauth/>) clear the store the same way.
        phone.Do(() =>
        {
            // The cleared credentials are written back so the next start tries them, and the
            // server refuses them.
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Credentials_Jid, jid);
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Credentials_Password, "0000000000000000000000000000000000000000");
        });
        // The server first asks for a wait, so the refusal comes after the start has bound the store,
        // as over a real network: a refusal that beats FileSystemStorage.Bind clears nothing.
        _server.BackoffSeconds = 1;
        TestPhone refused;
        try { refused = new TestPhone(_server, phone.Folder); }
        finally { _server.BackoffSeconds = null; }
        // A conversation is created after the start, so the refusal's clear must remove it too.
        refused.Do(() => refused.Core.Conversations.SendMessage(
            Message.OutgoingTextMessage("again", "x@" + _server.Domain, DateTime.Now)));
        // Authorization is lost only once the refusal has torn the core down.
        TestPhone.WaitFor(() => !refused.Core.IsAuthorized, "the refusal to tear the core down");
        AssertCleared(refused, "no auth");
    }

    /// <summary>After an app restart on the store: no credentials, no profile, no conversations; the EULA still accepted.</summary>
    void AssertCleared(TestPhone phone, string after)
    {
        // Saves the settings and reads them back from the file, so the checks below see what is
        // stored rather than values cached in memory.
        phone.Do(IsolatedStorageSettings.Restart);
        Assert.Null(Setting(phone, FileSystemStorage.Setting.Credentials_Jid));
        Assert.Null(Setting(phone, FileSystemStorage.Setting.Credentials_Password));
        Assert.Null(Setting(phone, FileSystemStorage.Setting.Profile_Username));
        // The accepted EULA has to survive both kinds of clear.
        Assert.Equal(true, Setting(phone, FileSystemStorage.Setting.Application_EulaAccepted));
        phone.Exit();
        using var restarted = new TestPhone(_server, phone.Folder);
        // The label names the flow being checked, so a failure shows which path left the store
        // uncleared.
        Assert.False(restarted.Core.IsAuthorized, after);
        Assert.Empty(restarted.Do(() => restarted.Core.Conversations.Conversations));
    }
}
