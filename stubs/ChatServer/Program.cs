// Stand-in for the chat service (see ChatServer.cs): the console entry point.
//   Fendelix.ChatServer [CHAT_PORT [HTTP_PORT]] [--domain DOMAIN] [--trace]
// Ports default to 5222 and 8080; 0 picks any free port. The chosen ports are printed at start.
using Fendelix.Server;

int chatPort = 5222, httpPort = 8080;
string domain = ChatServer.DefaultDomain;
bool trace = false;
var positional = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--domain" when i + 1 < args.Length: domain = args[++i]; break;
        case "--trace": trace = true; break;
        case "-h" or "--help":
            Console.WriteLine("usage: Fendelix.ChatServer [CHAT_PORT [HTTP_PORT]] [--domain DOMAIN] [--trace]  (0 = any free port)");
            return 0;
        default: positional.Add(args[i]); break;
    }
}
if (positional.Count > 0 && !int.TryParse(positional[0], out chatPort) || positional.Count > 1 && !int.TryParse(positional[1], out httpPort))
{
    Console.Error.WriteLine("ports must be numbers; see --help");
    return 2;
}

using var server = new ChatServer(domain) { TraceStanzas = trace };
server.Start(chatPort, httpPort);
Console.WriteLine($"chat port: {server.ChatPort}");
Console.WriteLine($"http port: {server.HttpPort}");
Console.WriteLine($"client ServerConfig: Address 127.0.0.1, Port {server.ChatPort}, UseTls false, XmppDomain {server.Domain},");
Console.WriteLine($"  ProfilePicUploadUrl {server.ProfilePicUploadUrl}, ProfilePicDownloadUrl {server.ProfilePicDownloadUrl}, ChatPicUploadUrl {server.ChatPicUploadUrl}");
Console.WriteLine("Ctrl+C stops the server.");

var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.Set();
done.Wait();
return 0;
