// Stand-in for the chat service's picture hosts (see ChatServer.cs): a small HTTP/1.1 server on
// 127.0.0.1 for profile-picture upload and download and chat-picture upload and download
// (protocol.md §5). Uploads are checked against the uploader's credential headers.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Fendelix.Server;

sealed class PictureHttpServer(ChatServer server)
{
    TcpListener _listener;
    volatile bool _stopped;

    public int Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        new Thread(AcceptLoop) { IsBackground = true, Name = "http-accept" }.Start();
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public void Stop()
    {
        _stopped = true;
        _listener?.Stop();
    }

    void AcceptLoop()
    {
        while (!_stopped)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            new Thread(() => Serve(client)) { IsBackground = true, Name = "http-conn" }.Start();
        }
    }

    sealed record Request(string Method, string Path, Dictionary<string, string> Headers, byte[] Body);

    void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                client.ReceiveTimeout = 30000;
                var stream = client.GetStream();
                // One request per connection; the response says so.
                var request = ReadRequest(stream);
                if (request == null) return;
                var (status, contentType, responseBody) = server.HandleHttp(request.Method, request.Path, request.Headers, request.Body);
                WriteResponse(stream, status, contentType, responseBody);
                server.Trace($"HTTP {request.Method} {request.Path} -> {status}");
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                server.Log("HTTP error: " + e);
            }
        }
    }

    static Request ReadRequest(NetworkStream stream)
    {
        string requestLine = ReadLine(stream);
        if (string.IsNullOrEmpty(requestLine)) return null;
        var parts = requestLine.Split(' ');
        // A request line that is empty or has fewer than two parts makes the connection close with
        // no response, where an HTTP server would normally answer 400 Bad Request.
        if (parts.Length < 2) return null;

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string line;
        while (!string.IsNullOrEmpty(line = ReadLine(stream)))
        {
            int colon = line.IndexOf(':');
            // A repeated header keeps only its last value, whereas HTTP treats repeated fields of
            // one name as a single comma-separated list.
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        if (headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
        {
            var cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
            stream.Write(cont, 0, cont.Length);
        }

        byte[] body;
        if (headers.TryGetValue("Transfer-Encoding", out var te) && te.Contains("chunked", StringComparison.OrdinalIgnoreCase))
        {
            var ms = new MemoryStream();
            while (true)
            {
                var sizeLine = ReadLine(stream) ?? "0";
                int size = Convert.ToInt32(sizeLine.Split(';')[0].Trim(), 16);
                if (size == 0)
                {
                    while (!string.IsNullOrEmpty(ReadLine(stream))) { }
                    break;
                }
                ms.Write(ReadExactly(stream, size));
                ReadLine(stream);
            }
            body = ms.ToArray();
        }
        else
        {
            int length = headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out var n) ? n : 0;
            body = ReadExactly(stream, length);
        }
        // Methods are upper-cased here, so a lowercase method such as "get" is handled as GET,
        // although HTTP method names are case-sensitive.
        return new Request(parts[0].ToUpperInvariant(), parts[1], headers, body);
    }

    static string ReadLine(Stream stream)
    {
        var sb = new StringBuilder();
        while (true)
        {
            int b = stream.ReadByte();
            if (b < 0) return sb.Length > 0 ? sb.ToString() : null;
            if (b == '\n') break;
            if (b != '\r') sb.Append((char)b);
        }
        return sb.ToString();
    }

    static byte[] ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        stream.ReadExactly(buffer, 0, count);
        return buffer;
    }

    static void WriteResponse(Stream stream, int status, string contentType, byte[] body)
    {
        body ??= Array.Empty<byte>();
        string reason = status switch
        {
            200 => "OK", 400 => "Bad Request", 403 => "Forbidden", 404 => "Not Found", 405 => "Method Not Allowed", _ => "Error",
        };
        var head = $"HTTP/1.1 {status} {reason}\r\nContent-Type: {contentType}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
        var bytes = Encoding.ASCII.GetBytes(head);
        stream.Write(bytes, 0, bytes.Length);
        stream.Write(body, 0, body.Length);
        stream.Flush();
    }

    internal static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);
}

public sealed partial class ChatServer
{
    /// <summary>
    /// PUT /profilepics (ProfilePicUploadUrl): the uploader's new picture. GET /pics/NODE[/thumb.jpg|/orig.jpg]:
    /// a user's picture (no credentials needed). PUT and GET /content/files/ID (ChatPicUploadUrl + id):
    /// chat pictures, with the uploader's or reader's credentials.
    /// </summary>
    internal (int Status, string ContentType, byte[] Body) HandleHttp(string method, string target, Dictionary<string, string> headers, byte[] body)
    {
        string path = target.Split('?')[0];
        lock (Sync)
        {
            if (path.TrimEnd('/') == "/profilepics")
            {
                if (method != "PUT" && method != "POST") return (405, "text/plain", PictureHttpServer.Text("PUT a picture"));
                var user = Credentials(headers);
                if (user == null) return (403, "text/plain", PictureHttpServer.Text("Bad credentials"));
                if (!IsJpeg(body)) return (400, "text/plain", PictureHttpServer.Text("Not a JPEG picture"));
                user.Picture = body;
                user.PictureTs = user.ProfileTs = Clock();
                Log($"profile picture of {user.Username} stored ({body.Length} bytes)");
                return (200, "text/plain", PictureHttpServer.Text("OK"));
            }

            if (path.StartsWith("/pics/") && method == "GET")
            {
                // BASE, BASE/thumb.jpg and BASE/orig.jpg all serve the stored picture.
                string node = path["/pics/".Length..].TrimEnd('/');
                foreach (var suffix in new[] { "thumb.jpg", "orig.jpg" })
                    if (node.EndsWith(suffix)) node = node[..^suffix.Length].TrimEnd('/');
                var owner = _accounts.Values.FirstOrDefault(a => a.Node == Uri.UnescapeDataString(node));
                if (owner?.Picture == null) return (404, "text/plain", PictureHttpServer.Text("No picture"));
                return (200, "image/jpeg", owner.Picture);
            }

            if (path.StartsWith("/content/files/"))
            {
                string contentId = Uri.UnescapeDataString(path["/content/files/".Length..]);
                var user = Credentials(headers);
                if (user == null) return (403, "text/plain", PictureHttpServer.Text("Bad credentials"));
                if (method == "GET")
                {
                    return _chatPictures.TryGetValue(contentId, out var picture)
                        ? (200, "image/jpeg", picture)
                        : (404, "text/plain", PictureHttpServer.Text("No such file"));
                }
                if (method != "PUT" && method != "POST") return (405, "text/plain", PictureHttpServer.Text("PUT or GET"));
                string problem = CheckChatUpload(contentId, headers, body);
                if (problem != null)
                {
                    Log($"chat picture {contentId} from {user.Username} refused: {problem}");
                    return (problem.StartsWith("verification") ? 403 : 400, "text/plain", PictureHttpServer.Text(problem));
                }
                _chatPictures[contentId] = body;
                Log($"chat picture {contentId} from {user.Username} stored ({body.Length} bytes)");
                return (200, "text/plain", PictureHttpServer.Text("OK"));
            }
        }
        return (404, "text/plain", PictureHttpServer.Text("Not found"));
    }

    /// <summary>The x-fendelix-jid / x-fendelix-password headers every client upload carries.</summary>
    Account Credentials(Dictionary<string, string> headers)
    {
        headers.TryGetValue("x-fendelix-jid", out var jid);
        headers.TryGetValue("x-fendelix-password", out var password);
        var account = FindByJid(jid);
        return account != null && string.Equals(account.PasswordHash, password, StringComparison.OrdinalIgnoreCase) ? account : null;
    }

    static bool IsJpeg(byte[] body) => body is { Length: > 3 } && body[0] == 0xFF && body[1] == 0xD8 && body[2] == 0xFF;

    /// <summary>Checks a chat picture against its upload headers (ConversationManager.SendPictureMessageContent).</summary>
    static string CheckChatUpload(string contentId, Dictionary<string, string> headers, byte[] body)
    {
        headers.TryGetValue("x-fendelix-app-id", out var appId);
        if (headers.TryGetValue("x-fendelix-verification", out var verification) &&
            !string.Equals(verification, Sha1Hex("<CONTENT_UPLOAD_SALT>" + contentId + appId), StringComparison.OrdinalIgnoreCase))
            return "verification hash does not match";
        if (headers.TryGetValue("x-fendelix-content-size", out var size) && size != body.Length.ToString())
            return $"size {body.Length} differs from x-fendelix-content-size {size}";
        if (headers.TryGetValue("x-fendelix-chunk-md5", out var md5) &&
            !string.Equals(md5, Convert.ToHexString(MD5.HashData(body)), StringComparison.OrdinalIgnoreCase))
            return "MD5 differs from x-fendelix-chunk-md5";
        if (!IsJpeg(body)) return "not a JPEG picture";
        return null;
    }
}
