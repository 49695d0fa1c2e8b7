using Xunit;
using System.IO.IsolatedStorage;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Net.Streaming;
using Fendelix.Phone.Core.Stanzas;
using Fendelix.Phone.Core.Stanzas.Outgoing;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.Platform;
using Fendelix.Server;
using Microsoft.Phone.Info;

namespace Fendelix.Tests;

/// <summary>
/// One simulated phone: its own store folder, and the core wired as the app's
/// ViewModelLocator.CreateCore and LoadCore wire it (Wp7Logger, Wp7FileSystem, FileSystemStorage,
/// DeviceIdentifier from DeviceExtendedProperties, StreamingSessionStrategy, CoreSharp.Setup,
/// Bind, LoadFromStorage, then Authorize with stored credentials). The store folder is an
/// execution-flow setting of the isolated-storage stand-in, so every call into this phone's core
/// goes through <see cref="Do"/>, and the threads the core starts stay on its store.
/// </summary>
public sealed class TestPhone : IDisposable
{
    public readonly string Folder;
    public CoreSharp Core { get; private set; }
    public FileSystemStorage Storage { get; private set; }
    readonly ServerConfig _config;
    ExecutionContext _context;

    public static string NewFolder() =>
        Path.Combine(Path.GetTempPath(), "fendelix-tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The store of the app's one logger: Wp7Logger keeps its store from its first use, as the
    /// phone has one store an app, so in this process of many phones it is opened here, first.
    /// </summary>
    public static readonly string LogFolder = NewFolder();

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void OpenLogger() => ExecutionContext.Run(ExecutionContext.Capture(), _ =>
    {
        IsolatedStorageFile.RootFolder = LogFolder;
        Wp7Logger.Open();
    }, null);

    public static ServerConfig ConfigFor(ChatServer server) =>
        new ServerConfig("Local", "127.0.0.1", server.ChatPort, false, server.Domain,
            server.ProfilePicUploadUrl, server.ProfilePicDownloadUrl, server.ChatPicUploadUrl);

    /// <summary>Starts the phone's core on the folder (a new one when null), as the app does at launch.</summary>
    public TestPhone(ServerConfig config, string folder = null)
    {
        _config = config;
        Folder = folder ?? NewFolder();
        var thread = new Thread(() =>
        {
            IsolatedStorageFile.RootFolder = Folder;
            _context = ExecutionContext.Capture();
        });
        thread.Start();
        thread.Join();
        Do(Launch);
    }

    public TestPhone(ChatServer server, string folder = null) : this(ConfigFor(server), folder) { }

    void Launch()
    {
        Storage = new FileSystemStorage();
        Storage.Setup(new Wp7FileSystem());
        var logger = Wp7Logger.Open();
        byte[] deviceUniqueId = DeviceExtendedProperties.GetValue("DeviceUniqueId") as byte[];
        var deviceIdentifier = new DeviceIdentifier(FormatHelper.ToHexString(deviceUniqueId), "CWP");
        Core = new CoreSharp(logger);
        Core.Setup(_config, deviceIdentifier, Storage.LoadCredentials(), new StreamingSessionStrategy(logger));
        Storage.Bind(Core);
        Storage.LoadFromStorage();
        var credentials = Storage.LoadCredentials();
        if (credentials != null)
        {
            Storage.StorageCompleteEvent.WaitOne();
            Core.Authorize(credentials);
        }
    }

    /// <summary>Runs the action as this phone (on its store).</summary>
    public void Do(Action action) => ExecutionContext.Run(_context.CreateCopy(), _ => action(), null);

    public T Do<T>(Func<T> func)
    {
        T result = default;
        Do(() => { result = func(); });
        return result;
    }

    /// <summary>What LoginViewModel.AuthorizeCore does with the server's node.</summary>
    public void AuthorizeWith(string password, string node) => Do(() =>
        Core.Authorize(new Credentials(FormatHelper.Sha1Hash(password),
            new Jid(node, Core.Server.XmppDomain, Core.DeviceId.Resource))));

    /// <summary>Registers through the core's account manager; returns the finished request.</summary>
    public RegistrationRequest Register(string username, string password, string email = null, string first = "First", string last = "Last")
    {
        var request = Call(cb => Core.Account.Register(first, last, username, email ?? username + "@mail.test", password, cb)) as RegistrationRequest;
        if (request.State == OutgoingXmppStanza.STATE_RESPONDED && request.Node != null)
        {
            AuthorizeWith(request.Password, request.Node);
        }
        return request;
    }

    /// <summary>Logs in through the core's account manager; authorizes on success, as the app does.</summary>
    public LoginRequest Login(string usernameOrEmail, string password)
    {
        var request = Call(cb => Core.Account.Login(usernameOrEmail, password, cb)) as LoginRequest;
        if (request.State == OutgoingXmppStanza.STATE_RESPONDED && request.Node != null)
        {
            AuthorizeWith(request.Password, request.Node);
        }
        return request;
    }

    /// <summary>Makes a call that answers through an AsyncCallback; returns its AsyncState once it came.</summary>
    public object Call(Action<AsyncCallback> call)
    {
        var done = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        Do(() => call(result => done.TrySetResult(result.AsyncState)));
        Assert.True(done.Task.Wait(15000), "no answer within 15 s");
        return done.Task.Result;
    }

    /// <summary>Makes a call that answers through an AsyncCallback; returns the whole RequestAsyncResult it got (IsCompleted, ErrorCode, AsyncState).</summary>
    public RequestAsyncResult Request(Action<AsyncCallback> call) =>
        (RequestAsyncResult)Call(cb => call(r => cb(new RequestAsyncResult(r))));

    /// <summary>The app's exit: tears the core down, which saves the stores.</summary>
    public void Exit()
    {
        if (Core != null) Do(Core.Teardown);
        Core = null;
    }

    public void Dispose() => Exit();

    /// <summary>Waits until the condition holds (polling), failing after the timeout.</summary>
    public static void WaitFor(Func<bool> condition, string what, int timeoutMs = 15000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out waiting for " + what);
            Thread.Sleep(20);
        }
    }
}
