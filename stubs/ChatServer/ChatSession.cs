// Stand-in for the chat service (see ChatServer.cs): one client connection on the chat port.
// The client writes a never-closed root (<stream:stream> before login, <k> after) and each stanza
// as a child of it; the server answers the same way (protocol.md §1).
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Fendelix.Server;

sealed class ChatSession
{
    const string StreamNs = "http://etherx.jabber.org/streams";

    readonly ChatServer _server;
    readonly Socket _socket;
    readonly bool _mainPort;
    readonly BlockingCollection<string> _outbox = new();
    readonly object _sendLock = new();
    int _closed;

    /// <summary>The logged-in user (authorized stream), null on the pre-auth stream.</summary>
    public Account Account;
    /// <summary>Set once the stream-init QoS is answered: from then on stanzas for the user are written live.</summary>
    public bool Live;
    /// <summary>Stanzas handed to the client that it has not acknowledged by QoS yet (ChatServer.Sync).</summary>
    public readonly List<Delivery> InFlight = new();
    public readonly string Remote;

    public ChatSession(ChatServer server, Socket socket, bool mainPort)
    {
        _server = server;
        _socket = socket;
        _mainPort = mainPort;
        Remote = socket.RemoteEndPoint?.ToString();
    }

    public bool IsClosed => Volatile.Read(ref _closed) != 0;

    public void Run()
    {
        PrefixedStream input = null;
        try
        {
            using var net = new NetworkStream(_socket, false);
            int first = net.ReadByte();
            if (first < 0) return;
            if (first == 0x11)
            {
                // 0x11 0x2A 0x01 starts the client's encrypted mode (UseTls=true), whose keys only the
                // holder of the matching private key can read.
                _server.Log($"[{Remote}] client opened with 0x11 0x2A 0x01: it is configured with UseTls=true; " +
                            "this server speaks only the plain stream (UseTls=false). Closing.");
                return;
            }

            var settings = new XmlReaderSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment,
                DtdProcessing = DtdProcessing.Ignore,
                IgnoreWhitespace = true,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                CloseInput = false,
            };
            input = new PrefixedStream((byte)first, net);
            using var reader = XmlReader.Create(input, settings);
            if (reader.MoveToContent() != XmlNodeType.Element) return;

            if (reader.Name == "stream:stream" && reader.NamespaceURI == StreamNs)
            {
                // Pre-auth stream: one write, root left open, and a node after it (the client
                // blocks until one arrives).
                SendNow($"<stream:stream xmlns:stream=\"{StreamNs}\" from=\"{El.Escape(_server.Domain)}\" version=\"1.0\"><stream:features/>");
                _server.Trace($"[{Remote}] pre-auth stream open");
            }
            else if (reader.Name == "k")
            {
                if (!_server.OpenAuthorizedStream(this, reader.GetAttribute("from"), reader.GetAttribute("p"),
                        reader.GetAttribute("v"), _mainPort))
                {
                    // The client acts on the refusal when it has read it, then closes; closing first
                    // could end its stream before it gets to the reason.
                    AwaitClientClose(net, 2000);
                    return;
                }
            }
            else
            {
                _server.Log($"[{Remote}] unexpected stream root <{reader.Name}>, closing");
                return;
            }
            if (reader.IsEmptyElement) return;

            new Thread(WriteLoop) { IsBackground = true, Name = "chat-writer " + Remote }.Start();

            while (!IsClosed && reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Depth == 1)
                {
                    // A subtree reader stops at the stanza's end tag, so the stanza is handled
                    // without waiting for the next one to arrive.
                    XElement stanza;
                    using (var sub = reader.ReadSubtree())
                        stanza = XElement.Load(sub);
                    Dispatch(stanza);
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == 0)
                {
                    break;
                }
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
        {
            // Connection gone.
        }
        catch (XmlException e)
        {
            // The client never closes its root: it just closes the socket, which ends the XML early.
            if (!IsClosed && !input.AtEnd) _server.Log($"[{Remote}] bad XML from client: {e.Message}");
        }
        catch (Exception e)
        {
            _server.Log($"[{Remote}] session error: {e}");
        }
        finally
        {
            Close();
        }
    }

    /// <summary>
    /// The client's reader holds back what it received until more bytes arrive (§1.7.1), so a
    /// space follows the refusal every 250 ms until the client has read it and closed.
    /// </summary>
    void AwaitClientClose(NetworkStream net, int milliseconds)
    {
        _socket.ReceiveTimeout = 250;
        var buffer = new byte[4096];
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < until)
        {
            Write(" ");
            try
            {
                if (net.Read(buffer, 0, buffer.Length) == 0) return;
            }
            catch (IOException e) when (e.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut }) { }
        }
    }

    void Dispatch(XElement stanza)
    {
        _server.Trace($"[{Remote}] <- {stanza.ToString(SaveOptions.DisableFormatting)}");
        string name = stanza.Name.LocalName;
        if (name == "ping")
        {
            Send("<pong/>");
            return;
        }

        // Every stanza with an id is acknowledged before anything else is answered (§1.6).
        string id = (string)stanza.Attribute("id");
        if (id != null) Send(new El("ack").A("id", id).ToString());

        switch (name)
        {
            case "iq":
                _server.HandleIq(this, stanza);
                break;
            case "message":
            case "msg":
                _server.HandleMessage(this, stanza);
                break;
        }
    }

    /// <summary>Queues XML for the writer thread.</summary>
    public void Send(string xml)
    {
        if (IsClosed) return;
        _server.Trace($"[{Remote}] -> {xml}");
        try { _outbox.Add(xml); }
        catch (InvalidOperationException) { }
    }

    /// <summary>Writes at once, on the calling thread (stream-init answers, before the writer runs).</summary>
    public void SendNow(string xml)
    {
        _server.Trace($"[{Remote}] -> {xml}");
        Write(xml);
    }

    void Write(string xml)
    {
        var bytes = Encoding.UTF8.GetBytes(xml);
        lock (_sendLock)
            _socket.Send(bytes);
    }

    /// <summary>
    /// Writes queued stanzas, and a single space whenever nothing was written for 300 ms: the
    /// client's reader holds back the tail of what it received until more bytes arrive (§1.7.1).
    /// </summary>
    void WriteLoop()
    {
        try
        {
            while (!IsClosed)
            {
                if (_outbox.TryTake(out var xml, 300))
                {
                    var sb = new StringBuilder(xml);
                    while (_outbox.TryTake(out var more)) sb.Append(more);
                    Write(sb.ToString());
                }
                else if (!_outbox.IsAddingCompleted)
                {
                    Write(" ");
                }
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
        {
        }
        finally
        {
            Close();
        }
    }

    /// <summary>Closes the connection; the server puts back what the client had not acknowledged.</summary>
    public void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _outbox.CompleteAdding();
        try { _socket.Shutdown(SocketShutdown.Both); } catch { }
        try { _socket.Close(); } catch { }
        _server.SessionClosed(this);
    }

    /// <summary>Drops the connection without a goodbye, as a lost network does.</summary>
    public void Abort()
    {
        try { _socket.LingerState = new LingerOption(true, 0); } catch { }
        Close();
    }

    /// <summary>Replays the first byte, which was read to tell the plain stream from the encrypted one.</summary>
    sealed class PrefixedStream(byte first, Stream inner) : Stream
    {
        bool _firstDone;

        /// <summary>The connection has ended (a read returned nothing).</summary>
        public bool AtEnd { get; private set; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0) return 0;
            if (!_firstDone)
            {
                _firstDone = true;
                buffer[offset] = first;
                return 1;
            }
            int n = inner.Read(buffer, offset, count);
            if (n == 0) AtEnd = true;
            return n;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
