/*
 * Manages at most one StreamingSession for the XMPP connection. Setup and Authorize only store the
 * stanza controller and credentials, so both must be called before OpenSession, which builds the
 * session from them and starts connecting. StateChanged turns the session's state changes into
 * this class's events and forgets the session once it starts closing, which lets a later
 * OpenSession create a new one. _sessionLock guards the _session field.
 */
using System;
using System.Net;
using System.Xml;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.Core.Stanzas;

namespace Fendelix.Phone.Core.Net.Streaming
{
    public class StreamingSessionStrategy : ISessionStrategy
    {
        public event SessionStartedEventHandler OnSessionStarted;
        public event SessionEndedEventHandler OnSessionEnded;
        public event SessionErrorEventHandler OnSessionError;
        public event SessionRedirectedEventHandler OnSessionRedirected;

        private readonly object _sessionLock = new object();
        private Credentials _credentials;
        private StanzaController _stanzaController;
        private readonly ILogger _logger;

        public StreamingSessionStrategy(ILogger logger)
        {
            _logger = logger;
        }

        void ISessionStrategy.Setup(StanzaController stanzaController)
        {
            _stanzaController = stanzaController;
        }

        void ISessionStrategy.Authorize(Credentials credentials)
        {
            _credentials = credentials;
        }

        private StreamingSession _session;
        bool ISessionStrategy.IsSessionOpen
        {
            // False while a session is still connecting, even though OpenSession already refuses
            // to start a second one at that point.
            get { return _session != null && _session.State == StreamState.Open; }
        }

        public void OpenSession(string xmppDomain, EndPoint address, bool tls)
        {
            lock (_sessionLock)
            {
                if (_session != null)
                {
                    _logger.Warn("Session already in progress, Ignoring request to OpenSession.");
                    return;
                }

                Timing.Mark("New XMPP Session");

                _session = new StreamingSession(_logger, _credentials, _stanzaController, address, xmppDomain, tls);

                // Subscribing before ConnectAsync means state changes raised while connecting
                // reach StateChanged.
                _session.OnStateChanged += StateChanged;
                _session.ConnectAsync();
            }
        }

        /// <summary>
        /// Runs CloseSession and then OpenSession. CloseSession clears _session under the lock
        /// before disconnecting, so the open that follows is not refused.
        /// </summary>
        public void RestartSession(string xmppDomain, EndPoint address, bool tls)
        {
            Timing.Measure("CloseSession", () => CloseSession());
            Timing.Measure("OpenSession", () => OpenSession(xmppDomain, address, tls));
        }

        public void CloseSession()
        {
            StreamingSession session = _session;
            Timing.Mark("CS1");

            lock (_sessionLock)
            {
                Timing.Mark("CS2");
                if (_session == null)
                {
                    Timing.Measure("Logcall", () => _logger.Warn("No session, Ignoring request to CloseSession."));
                    return;
                }

                Timing.Mark("CS3");
                // Monitor locks are reentrant, so taking _sessionLock again on the same thread
                // does not block.
                lock (_sessionLock)
                {
                    Timing.Mark("CS4");
                    // already disconnected
                    if (_session == null)
                        return;

                    // The session disconnected below is the one cleared here: one opened since
                    // the read above must not be left open.
                    session = _session;
                    _session.OnStateChanged -= StateChanged;
                    _session = null;
                    Timing.Mark("CS5");
                }
            }

            Timing.Mark("CS6");
            if (session != null)
            {
                // Disconnect runs outside the lock and after the handler is removed, so this
                // session's own state changes do not reach StateChanged.
                session.DisconnectAsync();
                Timing.Mark("CS7");
            }
        }

        private void StateChanged(object sender, StreamingEventArgs streamingEventArgs)
        {
            // The error is reported first and the state is handled afterwards, so a change that
            // carries an exception can still open or end the session.
            if (streamingEventArgs.Exception != null)
            {
                OnSessionError(streamingEventArgs.Exception);
            }

            switch (streamingEventArgs.State)
            {
                case StreamState.Open:
                    OnSessionStarted(((StreamingSession)sender).ServerTimestamp);
                    break;
                case StreamState.Closing:
                    // Clears _session only if it is still set, since CloseSession may already have
                    // cleared it and removed this handler.
                    lock (_sessionLock)
                    {
                        if (_session != null)
                        {
                            _session.OnStateChanged -= StateChanged;
                            _session = null;
                        }
                    }
                    OnSessionEnded();
                    break;
                default:
                    break;
            }
        }

        private delegate void ReadDelegate(XmlReader reader);
    }
}
