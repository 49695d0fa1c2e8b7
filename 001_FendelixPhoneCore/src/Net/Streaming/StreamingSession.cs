/*
 * Runs one TCP session carrying an XML stanza stream. Connecting opens the socket and writes a
 * header that, in encrypted mode, is prefixed by an RSA-wrapped pair of RC4 keys and then
 * RC4-encrypted. A receive loop decrypts incoming bytes into a shared buffer, and a dedicated
 * thread parses that buffer as XML and dispatches acks, pongs and stanzas. Outgoing stanzas and
 * pings are encrypted and sent under a lock. State only moves forward, and every failure funnels
 * into CloseWithException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.Core.Net.Crypto;
using Fendelix.Phone.Core.Stanzas;
using Fendelix.Phone.Core.Stanzas.Outgoing;
using Microsoft.Phone.Net.NetworkInformation;


namespace Fendelix.Phone.Core.Net.Streaming {
    public class StreamingSession {
        /// <summary>
        /// The ping interval starts at one second and doubles with each scheduling up to five
        /// minutes: 1s, 2s, 4s and so on up to 256s, then 300s from then on.
        /// </summary>
        private const int InitialPingTime = 1*1000;
        private const int MaxPingTime = 300*1000;
        private const double PingBackoff = 2.0;

        /// <summary>
        /// Milliseconds a ping waits for any incoming element before the session closes with a ping
        /// timeout.
        /// </summary>
        private const long PING_TIMEOUT = 6*1000;
        /// <summary>
        /// Milliseconds after which a stanza that expects an ack closes the session if it has not
        /// yet reached Sent, Responded or Exception.
        /// </summary>
        private const long ACK_TIMEOUT = 12*1000;
        
        private readonly ILogger _logger;
        private readonly Credentials _credentials;
        private readonly StanzaController _stanzaController;
        private readonly EndPoint _address;
        private readonly string _xmppDomain;
        private readonly bool _tls;
        /// <summary>
        /// Started only from DoneWriteStreamInit, and a Thread cannot be started twice, so each
        /// instance can connect only once.
        /// </summary>
        readonly Thread _stanzaReadThread;

        /// <summary>
        /// Declared volatile so that socket callbacks, timers and the read thread see each
        /// transition made under _stateLock without having to take the lock themselves.
        /// </summary>
        private volatile StreamState _state = StreamState.Initial;
        private readonly Object _stateLock = new Object();
        // Pings and stanzas are sent from different threads: the write cipher's state must advance
        // in the order the payloads are handed to the socket.
        private readonly Object _sendLock = new Object();

        /// <summary>
        /// ReadSomeData writes decrypted bytes here and the read thread's XmlReader consumes them;
        /// ChangeState closes the buffer on the move to Closing.
        /// </summary>
        private readonly ByteBufferStream _readBuffer = new ByteBufferStream(8192);

        private Socket _socket;
        private Timer _pingTimer;
        /// <summary>
        /// Holds the delay for the next scheduling, which is already advanced past the delay most
        /// recently used.
        /// </summary>
        private int _currentPingTime = InitialPingTime;
        private DateTime _pingSentTime;

        /// <summary>
        /// Created only when _tls is set, by getEncryptedInit, with one cipher for each direction,
        /// each carrying its state across every payload.
        /// </summary>
        private RC4Cipher _writeCipher;
        private RC4Cipher _readCipher;
        /// <summary>
        /// The read thread updates this on each dispatched element, and TimeoutPing compares a
        /// ping's send time against it.
        /// </summary>
        private DateTime _lastIncomingActivityTime;
        private Timer _pingTimeoutTimer;
        /// <summary>
        /// Passing false suppresses the byte order mark, so payloads begin directly with XML.
        /// </summary>
        private static readonly Encoding _utf8Encoding = new UTF8Encoding(false);

        private DateTime _connStart;

        public StreamingSession(ILogger logger, Credentials credentials, StanzaController stanzaController, EndPoint address, string xmppDomain, bool tls) {
            _logger = logger;
            _credentials = credentials;
            _stanzaController = stanzaController;
            _address = address;
            _xmppDomain = xmppDomain;
            // The thread is only created here and is started once the header has been written.
            _stanzaReadThread = new Thread(StanzaReadThread) {Name = "StanzaReadThread"};
            _tls = tls;
        }

        public event EventHandler<StreamingEventArgs> OnStateChanged;

        /// <summary>
        /// Records the start time for the duration log and moves to Connecting before the socket
        /// exists; the connection continues in DoneOpenSocket.
        /// </summary>
        public void ConnectAsync() {
            _connStart = DateTime.Now;
            ChangeState(StreamState.Connecting);
            ConnectSocket();
        }

        public void DisconnectAsync() {
            CloseWithException(null);
        }

        public StreamState State {
            get { return _state; }
        }

        public long ServerTimestamp { get; private set; }

        void ConnectSocket() {
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            var doneOpenSocket = new SocketAsyncEventArgs {RemoteEndPoint = _address};
            doneOpenSocket.Completed += DoneOpenSocket;
            // ConnectAsync returns false when it finished synchronously, and then Completed is not
            // raised, so the handler is called directly. Every async socket call here follows the
            // same pattern.
            if (!_socket.ConnectAsync(doneOpenSocket)) {
                DoneOpenSocket(null, doneOpenSocket);
            }
        }

        void DoneOpenSocket(object sender, SocketAsyncEventArgs e) {
            var connectResultCallback = (EventHandler<StreamingEventArgs>) e.UserToken;
            if (e.SocketError != SocketError.Success) {
                CloseWithException(new SocketException((int) e.SocketError));
                return;
            }
            var streamInit = new StringBuilder();
            var xmlSettings = new XmlWriterSettings {OmitXmlDeclaration = true};
            XmlWriter writer = XmlWriter.Create(streamInit, xmlSettings);
            // With credentials the header carries the authorization attributes and a QoS request;
            // without them it is a bare stream open that asks for start-ack.
            if (_credentials != null) {
                WriteAuthorizedStreamInit(writer, _xmppDomain);
            } else {
                WritePreauthStreamInit(writer, _xmppDomain);
            }
            byte[] streamInitPayload = _utf8Encoding.GetBytes(streamInit.ToString());

            // In encrypted mode the header is wrapped by getEncryptedInit, which also creates both
            // ciphers before any other traffic is sent or read.
            if (_tls) {
                streamInitPayload = getEncryptedInit(streamInitPayload);
            }
            var doneWriteStreamInit = new SocketAsyncEventArgs();
            doneWriteStreamInit.SetBuffer(streamInitPayload, 0, streamInitPayload.Length);
            doneWriteStreamInit.Completed += DoneWriteStreamInit;
            doneWriteStreamInit.UserToken = connectResultCallback;
            try {
                if (!_socket.SendAsync(doneWriteStreamInit)) {
                    DoneWriteStreamInit(null, doneWriteStreamInit);
                }
            } catch (SocketException ex) {
                CloseWithException(ex);
            } catch (Exception ex) {
                CloseWithException(ex);
            }
        }

        /// <summary>
        /// Builds the first packet from three fixed prefix bytes, then the two fresh RC4 keys
        /// encrypted together with the embedded RSA public key using PKCS#1 v1.5 padding (the false
        /// argument to Encrypt), then the header encrypted by the new write cipher.
        /// </summary>
        private byte[] getEncryptedInit(byte[] streamInitPayload) {

            byte[] writeKey = RC4Cipher.GenerateKey(128);
            byte[] readKey = RC4Cipher.GenerateKey(128);

            _readCipher = new RC4Cipher(readKey);
            _writeCipher = new RC4Cipher(writeKey);
            
            RSACryptoServiceProvider encryptor = new RSACryptoServiceProvider();

            RSAParameters param = new RSAParameters();
            param.Exponent = HexToByteArray("10001");
            param.Modulus = HexToByteArray("80697d502ae7cc3cf9f670e5b212cf47b56b1f058de64232585494ff8a9888a551bc322ad86f06ec02b8fc829dcdeaf6d89213eb41d09ceabdaae4580d8d11cba1d3ba6e6fb9362bd93f7019523833a4b7d3ddc468bd40efc09d47f7ed2e483cc2a85fb3b894302f7f7bff86180bde64a1253f1f6f7880a65722e708383d3451");
            encryptor.ImportParameters(param);

            // The concatenation order sets the direction of each key: this side writes with the
            // first block and reads with the second.
            byte[] keyBytes = new byte[writeKey.Length + readKey.Length];
            Array.Copy(writeKey, keyBytes, writeKey.Length);
            Array.Copy(readKey, 0, keyBytes, writeKey.Length, readKey.Length);

            byte[] encryptedKey = encryptor.Encrypt(keyBytes, false);

            // The packet layout is bytes 0-2 for the prefix, then encryptedKey.Length bytes of RSA
            // output, then the encrypted header.
            byte[] encryptedMessage = new byte[encryptedKey.Length + streamInitPayload.Length + 3];
            encryptedMessage[0] = 17;
            encryptedMessage[1] = 42;
            encryptedMessage[2] = 1;

            Array.Copy(encryptedKey, 0, encryptedMessage, 3, encryptedKey.Length);
            // Encrypts in place, so streamInitPayload holds ciphertext after this call. This is
            // the write cipher's first use, and SendBytes continues from the state it leaves.
            _writeCipher.Cypher(streamInitPayload);
            Array.Copy(streamInitPayload, 0, encryptedMessage, (encryptedKey.Length + 3), streamInitPayload.Length);

            return encryptedMessage;
        }

        /// <summary>
        /// Odd-length input is left-padded with "0", so "abc" parses as the bytes 0x0a and 0xbc.
        /// </summary>
        private byte[] HexToByteArray(string hex) {
            if (hex.Length % 2 != 0) {
                hex = "0" + hex;
            }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length / 2; i++) {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
        
        void WritePreauthStreamInit(XmlWriter writer, string domain) {
            // The stream element is flushed while still open, so the session's later traffic
            // continues inside it.
            writer.WriteStartElement("stream", "stream", "http://etherx.jabber.org/streams");
            writer.WriteAttributeString("to", domain);
            writer.WriteAttributeString("version", "1.0");
            
            writer.WriteStartElement("start-ack");
            writer.WriteEndElement();
            writer.Flush();
        }

        /// <summary>
        /// Writes the credentials and client details as attributes of a k element, then appends a
        /// QoS iq request as raw text.
        /// </summary>
        void WriteAuthorizedStreamInit(XmlWriter writer, string domain) {
            writer.WriteStartElement("k");
            writer.WriteAttributeString("to", domain);
            writer.WriteAttributeString("from", _credentials.Jid.ToString());
            writer.WriteAttributeString("p", _credentials.Password);
            writer.WriteAttributeString("v", "5.3.1");

            // The connection-type attribute is optional: if the interface cannot be queried, the
            // NetworkException is swallowed and the attribute is left out.
            if (_socket != null) {
                try {
                    NetworkInterfaceInfo networkInfo = _socket.GetCurrentNetworkInterface();
                    writer.WriteAttributeString("conn", networkInfo.InterfaceType.ToString() + "-" + networkInfo.InterfaceSubtype.ToString());
                } catch (NetworkException) {
                }
            }

            // Writing raw content closes the k start tag, so the iq that follows is nested inside
            // the still-open k element.
            writer.WriteRaw(" ");
            var qosRequest = new QosRequest();
            writer.WriteRaw("<iq type=\"set\" id=\"" + qosRequest.Id + "\"><query xmlns=\"fendelix:iq:QoS\"><msg-acks /><history attach=\"true\" /></query></iq>");
            // Registered before the header is sent so the controller can match the server's reply
            // to this request's id.
            _stanzaController.ExpectStanza(qosRequest);
            writer.Flush();
        }

        /// <summary>
        /// After the header has gone out, starts the receive loop and then the parsing thread; a
        /// send failure closes the session instead.
        /// </summary>
        void DoneWriteStreamInit(object sender, SocketAsyncEventArgs e) {
            if (e.SocketError != SocketError.Success) {
                CloseWithException(new SocketException((int) e.SocketError));
                return;
            }
            var readWriteResult = new SocketAsyncEventArgs();
            // This 8192-byte array is reused by every later receive that ReadSomeData issues.
            readWriteResult.SetBuffer(new byte[8192], 0, 8192);
            readWriteResult.Completed += ReadSomeData;
            if (!_socket.ReceiveAsync(readWriteResult)) {
                ReadSomeData(null, readWriteResult);
            }

            _stanzaReadThread.Start();
        }

        /// <summary>
        /// Owns the inbound side. It waits for the server's reply to the header, opens the stream,
        /// flushes queued stanzas and starts pinging, then dispatches elements until the state
        /// leaves Open or input ends. Every exit, including a normal end, closes the session.
        /// </summary>
        void StanzaReadThread(object connectResultCallbackObject) {
            Exception ex = null;
            try 
            {
                var xmlSettings = new XmlReaderSettings {
                    ConformanceLevel = ConformanceLevel.Fragment, 
                    DtdProcessing = DtdProcessing.Ignore
                };
                // Fragment conformance lets the reader accept several top-level elements and an
                // element that is never closed; DTDs are ignored.
                XmlReader reader = XmlReader.Create(new StreamReader(_readBuffer, _utf8Encoding, false), xmlSettings);

                // On false the response reader has already closed with a specific exception. The
                // finally block's second close is then ignored because the state is no longer
                // below Closing.
                bool ready = _credentials != null ? ReadAuthorizedStreamInitResponse(reader) : ReadPreauthStreamInitResponse(reader);
                if (!ready) {
                    return;
                }
                TimeSpan elapsed = DateTime.Now - _connStart;
                _logger.Verbose("Connection took {0} seconds", elapsed.TotalSeconds);
                
                ChangeState(StreamState.Open);

                // Sends any stanzas queued before the stream opened. Stanzas queued later arrive
                // through the OnStanzaEnqueued hook that ChangeState(Open) adds.
                WriteAStanza();
                SchedulePing();

                while (State == StreamState.Open && reader.Read()) {
                    // Only elements at depth 0 or 1 are dispatched. Deeper nodes are skipped here
                    // and reach the controller only as part of a subtree.
                    if (reader.Depth > 1 || reader.NodeType != XmlNodeType.Element) {
                        continue;
                    }
                    // Any element counts as activity, so a stanza arriving before a pong also
                    // satisfies the pending ping timeout.
                    _lastIncomingActivityTime = DateTime.Now;
                    switch (reader.Name) {
                        case "ack":
                            _stanzaController.ReceivedAck(reader.GetAttribute("id"));
                            break;
                        case "pong":
                            var latency = DateTime.Now - _pingSentTime;
                            _logger.Verbose("Pong. {0}ms", latency.TotalMilliseconds);
                            // The next ping is scheduled only after a pong, so at most one ping is
                            // outstanding, and each scheduling lengthens the interval.
                            SchedulePing();
                            break;
                        default:
                            // ReadSubtree gives the controller a reader limited to this element,
                            // and the outer reader moves past the element on its next Read.
                            _stanzaController.ReceivedStanza(reader.ReadSubtree());
                            break;
                    }
                }
                // Leaving the loop without an exception, whether by a state change or by end of
                // input, is reported as an end of stream.
                ex = new EndOfStreamException();
            } catch (Exception e) {
                ex = e;
            } finally {
                CloseWithException(ex);
                // The socket is closed after the transition, so when any pending receive
                // completes, ReadSomeData returns early because the state is Closing.
                _socket.Close();
            }
        }

        /// <summary>
        /// Skips to the server's stream start and reports success unless that start is missing or
        /// the features it sends contain an error.
        /// </summary>
        private bool ReadPreauthStreamInitResponse(XmlReader reader) {
            // Fast-forward to the stream:stream start stanza
            if (!reader.ReadToFollowing("stream:stream")) { 
                CloseWithException(new Exception("Server did not reply with open stream"));                
                return false;
            }
            reader.ReadStartElement("stream:stream");
            
            // Check if the server sent back a set of <stream:features>
            // This is a sign of a critical problem with the stream since no auth response was sent
            if (reader.Name.Equals("stream:features")) {
                if (reader.ReadToDescendant("stream:error")) {
                    CloseWithException(new Exception("Error in preauth stream init"));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Succeeds only when the first k element carries ok="1". Otherwise the next node names the
        /// reason, the matching exception closes the session, and false is returned.
        /// </summary>
        private bool ReadAuthorizedStreamInitResponse(XmlReader reader) {
            // Just in case there are some random xml bits, we'll go looking for the codes
            if (!reader.ReadToFollowing("k")) {
                CloseWithException(new XmlException("Expecting k tag"));
                return false;
            }
            string ok = reader.GetAttribute("ok");
            if (!"1".Equals(ok)) {
                // Moves to k's first child, whose local name selects the failure case.
                reader.Read();
                switch (reader.LocalName) {
                    case "redir":
                        var host = reader.GetAttribute("host");
                        var port = reader.GetAttribute("port");
                        var ttl = reader.GetAttribute("ttl");
                        var tls = reader.GetAttribute("tls");
                        // Missing or malformed attributes make int.Parse or long.Parse throw, and
                        // StanzaReadThread then closes the session with that exception.
                        int iport = int.Parse(port);
                        long iTTL = long.Parse(ttl);
                        bool useTls = "1".Equals(tls);
                        CloseWithException(new ConnectionRedirectException(host, iport, iTTL, useTls));
                        break;
                    case "noauth":
                        CloseWithException(new NotAuthorizedException());
                        break;
                    case "wait":
                        String time = reader.GetAttribute("t");
                        // The t attribute is parsed as a long and passed to
                        // BackoffRequiredException.
                        long seconds = long.Parse(time);
                        CloseWithException(new BackoffRequiredException(seconds));
                        break;
                    case "badver":
                        // These defaults are used when the badver element carries no msg or link
                        // children.
                        var msg = "Your client version is no longer supported, please upgrade";
                        var link = "http://m.chat.example";
                        var err = reader.ReadSubtree();
                        while (!err.EOF) {
                            if (err.NodeType == XmlNodeType.Element) {
                                switch (reader.Name) {
                                    case "msg":
                                        msg = err.ReadElementContentAsString();
                                        break;
                                    case "link":
                                        link = err.ReadElementContentAsString();
                                        break;
                                }
                            }
                            err.Read();
                        }
                        CloseWithException(new BadVersionException(msg, link));
                        break;
                    default:
                        CloseWithException(new Exception("Unexpected stream init response"));
                        break;
                }
                return false;
            }
            // A missing ts attribute reads as 0.
            ServerTimestamp = long.Parse(reader.GetAttribute("ts") ?? "0");
            return true;
        }

        /// <summary>
        /// Handles each completed receive. Data is dropped once the session is closing, and errors
        /// or a zero-byte read (the peer shutting down) close the session. Otherwise the bytes are
        /// decrypted in place, appended to the buffer, and another receive is started on the same
        /// array.
        /// </summary>
        void ReadSomeData(object sender, SocketAsyncEventArgs e) {
            try {
                if (_state != StreamState.Connecting && _state != StreamState.Open) {
                    return;
                }
                if (e.SocketError != SocketError.Success) {
                    CloseWithException(new SocketException((int)e.SocketError));
                    return;
                }
                if (e.BytesTransferred == 0) {
                    CloseWithException(new EndOfStreamException("0 bytes read"));
                    return;
                }
				if(_tls) {
					// The read cipher must see bytes in arrival order, which holds because each
					// receive is only started after the previous one has been fully handled.
					_readCipher.Cypher(e.Buffer, e.Offset, e.BytesTransferred);
				}
                _readBuffer.Write(e.Buffer, e.Offset, e.BytesTransferred);
                var newReadEvent = new SocketAsyncEventArgs();
                // The array can be handed back to the socket because its contents were just copied
                // into _readBuffer.
                newReadEvent.SetBuffer(e.Buffer, 0, e.Buffer.Length);
                newReadEvent.Completed += ReadSomeData;
                if (!_socket.ReceiveAsync(newReadEvent)) {
                    ReadSomeData(null, newReadEvent);
                }
            } catch(Exception ex) {
            	_logger.Warn("Exception writting to byte buffer: {0}", ex);
             	CloseWithException(ex);
            } 
        }

        /// <summary>
        /// Matches the OnStanzaEnqueued event signature. The stanza argument is ignored because the
        /// loop drains the whole queue.
        /// </summary>
        void WriteAStanza(OutgoingXmppStanza ignored) {
            WriteAStanza();
        }

        void WriteAStanza() {
            OutgoingXmppStanza stanza;
            // Can run on the read thread and on whichever thread raises OnStanzaEnqueued;
            // SendBytes serializes the actual sends.
            while (_state == StreamState.Open && (stanza = _stanzaController.GetNextStanzaToWrite()) != null) {
                if (stanza.ExpectsAck()) {
                    // The timer reference is not kept, and when it fires TimeoutAck checks the
                    // stanza's state.
                    new Timer(TimeoutAck, stanza, ACK_TIMEOUT, Timeout.Infinite);
                }
                var streamStr = new StringBuilder();
                var xmlSettings = new XmlWriterSettings { OmitXmlDeclaration = true };
                XmlWriter writer = XmlWriter.Create(streamStr, xmlSettings);
                stanza.WriteOutgoingStanza(writer);
                writer.Flush();
                byte[] stanzaPayload = _utf8Encoding.GetBytes(streamStr.ToString());
                SendBytes(stanzaPayload, DoneWritingSomething);
            }
        }

        /// <summary>
        /// Encrypts the caller's array in place, so it holds ciphertext afterwards.
        /// </summary>
        void SendBytes(byte[] payload, EventHandler<SocketAsyncEventArgs> responseHandler) {
          lock (_sendLock) {
        	if(_tls) {
				_writeCipher.Cypher(payload);
            }
            var completion = new SocketAsyncEventArgs();
            completion.SetBuffer(payload, 0, payload.Length);
            completion.Completed += responseHandler;
            try {
                if (!_socket.SendAsync(completion)) {
                    responseHandler(null, completion);
                }
            } catch (SocketException se) {
                CloseWithException(se);
            } catch (Exception ex) {
                CloseWithException(ex);
            }
          }
        }

        /// <summary>
        /// Only failures need action here; a successful write has no follow-up.
        /// </summary>
        void DoneWritingSomething(object sender, SocketAsyncEventArgs e) {
            if (e.SocketError != SocketError.Success) {
                CloseWithException(new SocketException((int)e.SocketError));
            }
        }
        
        /// <summary>
        /// Does nothing once the stream is not open. The first call creates the timer, later calls
        /// re-arm it, and the interval for the next call is then lengthened.
        /// </summary>
        void SchedulePing() {
            if (_state != StreamState.Open) {
                _logger.Debug("Cancelling ping on non-open stream.");
                return;
            }

            if(_pingTimer == null) {
                _pingTimer = new Timer(WritePing, null, _currentPingTime, Timeout.Infinite);
            } else {
                _pingTimer.Change(_currentPingTime, Timeout.Infinite);
            }
            
            // For example 1000 becomes 2000, and later 256000 becomes 300000 because 512000 is
            // capped at MaxPingTime.
            _currentPingTime = (int) Math.Min(MaxPingTime, _currentPingTime*PingBackoff);
        }

        /// <summary>
        /// Closes the session unless, by the deadline, the stanza has reached Sent, Responded or
        /// Exception.
        /// </summary>
        void TimeoutAck(object timerState) {
            var stanza = (OutgoingXmppStanza)timerState;
            if(stanza.State != "Sent" && stanza.State != "Responded" && stanza.State != "Exception")  {
                CloseWithException(new TimeoutException(String.Format("Ack timeout {0}", stanza.Id)));
            }
        }

        /// <summary>
        /// timerState is the ping's send time, and if no element has arrived since then the session
        /// is closed.
        /// </summary>
        void TimeoutPing(object timerState) {
            var pingTimeCheck = (DateTime) timerState;
            if (pingTimeCheck.CompareTo(_lastIncomingActivityTime) > 0) {
                CloseWithException(new TimeoutException("Ping timeout"));
            }
        }

        void WritePing(object timerState) {
            if (_state != StreamState.Open) {
                _logger.Debug("Cancelling ping on non-open stream.");
                return;
            }
            _pingSentTime = DateTime.Now;
            _logger.Verbose("Ping");
            
            // A new timeout timer is created for each ping and replaces the reference, so
            // ChangeState(Closing) can stop only the most recent one.
            _pingTimeoutTimer = new Timer(TimeoutPing, DateTime.Now, PING_TIMEOUT, Timeout.Infinite);

            // Pings bypass the controller queue, so they get no ack timer and are detected only
            // through the pong or the ping timeout.
            byte[] stanzaPayload = _utf8Encoding.GetBytes("<ping/>");
            SendBytes(stanzaPayload, DoneWritingSomething);
        }
        
        /// <summary>
        /// Returns true only for the call that actually moves the state to Closing; later calls
        /// only log.
        /// </summary>
        bool CloseWithException(Exception ex) {
            Timing.Mark("CWE1");
            if(ex != null) {
                _logger.Info("Closing socket with exception: {0} \n{1}", ex, ex.StackTrace);
            } else {
                _logger.Info("Closing socket with no exception.");
            }
            Timing.Mark("CWE2");
            if (ChangeState(StreamState.Closing, ex)) {
                Timing.Mark("CWE3");
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// The states are ordered and only forward moves succeed, decided under the lock, so
        /// concurrent closes from the read thread, socket callbacks and timers produce exactly one
        /// Closing transition and one event. The side effects run outside the lock.
        /// </summary>
        bool ChangeState(StreamState newState, Exception ex) {
            lock(_stateLock) {
                if(newState > _state) {
                    _state = newState;
                } else {
                    return false;
                }
            }
            switch (newState) {
                case StreamState.Open:
                    // Hooked only once the stream is Open, so stanzas enqueued after that point
                    // are written as soon as they are enqueued.
                    _stanzaController.OnStanzaEnqueued += WriteAStanza;
                    break;
                case StreamState.Closing:
                    _stanzaController.OnStanzaEnqueued -= WriteAStanza;
                    _readBuffer.Close();
                    if(_pingTimeoutTimer != null) {
                        _pingTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                    if(_pingTimer != null) {
                        _pingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                    break;
            }
            // The handler runs on whichever thread caused the transition.
            if (OnStateChanged != null) {
                OnStateChanged(this, new StreamingEventArgs(newState, ex));
            }
            return true;
        }

        bool ChangeState(StreamState newState) {
            return ChangeState(newState, null);
        }
    }
}
