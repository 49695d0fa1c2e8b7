// Starts the core as the phone app does (ViewModelLocator.CreateCore, then LoadCore), logs in or
// registers, adds a peer as a friend, sends it a text and prints what arrives for a few seconds.
//   Fendelix.Example USERNAME PASSWORD PEER TEXT
// Settings (environment): FENDELIX_SERVER (host), FENDELIX_CHAT_PORT, FENDELIX_HTTP_PORT, and
// FENDELIX_STORE, the folder that stands for this phone's store (see stubs/Phone).
using System.IO.IsolatedStorage;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Net.Streaming;
using Fendelix.Phone.Core.Stanzas;
using Fendelix.Phone.Core.Stanzas.Outgoing;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.Platform;
using Microsoft.Phone.Info;

if (args.Length < 4)
{
    Console.Error.WriteLine("usage: Fendelix.Example USERNAME PASSWORD PEER TEXT  (server: FENDELIX_SERVER, FENDELIX_CHAT_PORT, FENDELIX_HTTP_PORT; store: FENDELIX_STORE)");
    return 2;
}
string username = args[0], password = args[1], peer = args[2], text = args[3];
string host = Setting("FENDELIX_SERVER");
string http = "http://" + host + ":" + Setting("FENDELIX_HTTP_PORT");
var config = new ServerConfig("Local", host, int.Parse(Setting("FENDELIX_CHAT_PORT")), false, "talk.chatservice.example",
    http + "/profilepics", http + "/pics/", http + "/content/files/");
Console.WriteLine("store: " + IsolatedStorageFile.RootFolder);

// CreateCore
var logger = Wp7Logger.Open();
var storage = new FileSystemStorage();
storage.Setup(new Wp7FileSystem());
byte[] deviceUniqueId = DeviceExtendedProperties.GetValue("DeviceUniqueId") as byte[];
var deviceIdentifier = new DeviceIdentifier(FormatHelper.ToHexString(deviceUniqueId), "CWP");
var core = new CoreSharp(logger);
core.Setup(config, deviceIdentifier, storage.LoadCredentials(), new StreamingSessionStrategy(logger));
var opened = new ManualResetEventSlim();
core.Network.OnSessionOpened += opened.Set;
core.Conversations.OnMessageReceived += (id, convo, message, fresh) =>
{
    var body = MessageBody.Extract(message);
    Console.WriteLine("received from " + message.CorrespondentId + ": " + (body == null ? "(no text)" : body.Body));
};

// LoadCore
storage.Bind(core);
storage.LoadFromStorage();
var credentials = storage.LoadCredentials();
if (credentials != null)
{
    storage.StorageCompleteEvent.WaitOne();
    Console.WriteLine("already logged in as " + credentials.Jid);
    core.Authorize(credentials);
}
else
{
    var login = (LoginRequest)Call(cb => core.Account.Login(username, password, cb));
    string node = login.Node, hashed = login.Password;
    if (node == null && login.ErrorCode == 202)
    {
        var register = (RegistrationRequest)Call(cb => core.Account.Register(username, "Example", username, username + "@example.test", password, cb));
        node = register.Node;
        hashed = register.Password;
        Console.WriteLine(node == null ? "registration failed: " + register.ErrorCode + " " + register.ErrorText : "registered " + username);
    }
    else
    {
        Console.WriteLine(node == null ? "login failed: " + login.ErrorCode + " " + login.ErrorText : "logged in as " + username);
    }
    if (node == null)
    {
        return Exit(1);
    }
    // What LoginViewModel.AuthorizeCore does.
    core.Authorize(new Credentials(FormatHelper.Sha1Hash(hashed), new Jid(node, core.Server.XmppDomain, core.DeviceId.Resource)));
}
if (!opened.Wait(15000))
{
    Console.WriteLine("no session with the server");
    return Exit(1);
}

if (Call(cb => core.Contacts.FindContact(peer, cb)) is Contact contact)
{
    Call(cb => core.Contacts.AddFriend(contact.Identifier, cb));
    core.Conversations.SendMessage(Message.OutgoingTextMessage(text, contact.Identifier, core.Network.CurrentServerTime));
    Console.WriteLine("sent to " + peer + ": " + text);
}
else
{
    Console.WriteLine("no user " + peer + " yet");
}
Thread.Sleep(4000);
return Exit(0);

// The app's exit (ViewModelLocator.OnExit): the core saves and stops. The phone then ends the
// process; here too, as the core's storage threads would keep it alive.
int Exit(int code)
{
    core.Teardown();
    Environment.Exit(code);
    return code;
}

static string Setting(string name) =>
    Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException("set " + name);

static object Call(Action<AsyncCallback> call)
{
    object state = null;
    var done = new ManualResetEventSlim();
    call(result => { state = result.AsyncState; done.Set(); });
    if (!done.Wait(15000)) throw new TimeoutException("no answer from the server");
    return state;
}
