/*
 * Keeps one client session to the configured server open and routes stanzas through it. Setup
 * builds the incoming router, the stanza queue and the session strategy, and wires their events to
 * private handlers. It then calls Authorize, which opens the first session on a separate thread
 * once the queue reports the core ready. SendStanza queues work on the worker thread and calls
 * EnsureSession to reopen a closed session. Session ends and errors feed ExecuteConnectionRetry, a
 * single one-shot timer, while m_Torndown and m_NoRetryState, shared across these threads, stop
 * new sessions.
 */
using System;
using System.Net;
using System.Threading;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.Core.Stanzas;
using Fendelix.Phone.Core.Net;

namespace Fendelix.Phone.Core
{
	public class NetworkManager : INetworkManager
	{
		public IncomingStanzaRouter StanzaRouter { get; private set; }
		public DateTime CurrentServerTime { get { return ServerTime.CurrentTime; } }
		public string Domain { get { return m_Domain; } }

		/// <summary>
		/// While a redirect window from SessionRedirected is open, the temporary endpoint wins;
		/// with the initial DateTime.MinValue expiry the configured endpoint is used.
		/// </summary>
		public EndPoint Address {
			get {
				// If the temp expiry is greater than the current time, use the temp server address
				if (m_TempExpiry.CompareTo (DateTime.Now) > 0) {
					return m_TempServerAddress;
				}

				return m_ServerAddress.Value;
			}
		}

		/// <summary>
		/// Uses the same expiry test as Address, so the TLS flag comes from the same source as the
		/// endpoint.
		/// </summary>
		public bool UseTls {
			get {
				if (m_TempExpiry.CompareTo (DateTime.Now) > 0) {
					return m_TempUseTls;
				}

				return m_UseTls;
			}
		}

		private ILogger Logger;
		
		private Credentials m_Credentials;
		
		/// <summary>
		/// A ConnectionRedirectException overwrites this for good, unlike the temporary fields
		/// below.
		/// </summary>
		private AsyncValue<EndPoint> m_ServerAddress;
		private string m_Domain;
		private bool m_UseTls;

		private object m_SessionLock = new object ();
		
		private int m_RetryConnectionTime;
		private bool m_Torndown;
		private bool m_RetryRunning;
		/// <summary>
		/// Set by a server-required backoff or a bad version; while set, EnsureSession opens
		/// nothing.
		/// </summary>
		private bool m_NoRetryState;
		private object m_RetryLock = new object ();
		
		private EndPoint m_TempServerAddress;
		private bool m_TempUseTls;
		private DateTime m_TempExpiry = DateTime.MinValue;
		
		private Timer m_RetryTimer;
		
		private ISessionStrategy m_SessionStrategy;
		
		private StanzaController m_StanzaQueue;
		public WorkerThread m_Worker = new WorkerThread ();

		public event Action OnSessionOpened;
		public event Action OnAuthorizationFailed;
		public event Action<long> OnRequireBackoff;
		public event Action<string,string> OnBadVersion;
		public event Action OnServerTimeReceived;
		public event Action<OutgoingXmppIq> OnOutgoingIqExpected;

		public NetworkManager (ILogger logger)
		{
			Logger = logger.Get("Net");
			ResetRetryBackoff ();
		}
		
		/// <summary>
		/// The router must exist before the queue can hand stanzas to IncomingStanza. Authorize
		/// runs last because it uses both the queue and the strategy.
		/// </summary>
		public void Setup (ServerConfig server, ISessionStrategy sessionStrategy, Credentials credentials)
		{
			Timing.Measure("IncomingStanzaRouterCreate", () => { StanzaRouter = new IncomingStanzaRouter(); });
			Timing.Measure ("WorkerThreadStart", () => { m_Worker.Start(); });
			m_ServerAddress = new AsyncValue<EndPoint>(
				() => {
					DnsEndPoint endPoint = null;
					Timing.Measure ("DNSEndPointCreate", () => { endPoint = new DnsEndPoint(server.Address, server.Port); });
					return endPoint;
				});
			m_Domain = server.XmppDomain;
			m_UseTls = server.UseTls;
			Timing.Measure ("StanzaControllerCreate", () => {
				m_StanzaQueue = new StanzaController (Logger);
				m_StanzaQueue.OnIncomingStanza += IncomingStanza;
				m_StanzaQueue.OnStanzaTimedOut += StanzaTimedOut;
				m_StanzaQueue.OnOutgoingIqExpected += OutgoingIqExpected;
			});
			Timing.Measure ("SessionStrategyCreate", () => {
				m_SessionStrategy = sessionStrategy;
				m_SessionStrategy.OnSessionStarted += SessionStarted;
				m_SessionStrategy.OnSessionEnded += SessionEnded;
				m_SessionStrategy.OnSessionError += SessionError;
				m_SessionStrategy.Setup(m_StanzaQueue);
			});

			Timing.Measure ("AuthorizeNetwork", () => { Authorize(credentials);  });
		}
		
		public void Teardown()
		{
			// Set first so that sends, EnsureSession calls and retry timers arriving during
			// shutdown do nothing.
			m_Torndown = true;
			m_SessionStrategy.CloseSession();
			m_Worker.Shutdown();
		}

		public void PrepareForBackground()
		{
		}

		public void Authorize(Credentials credentials)
		{
			// Only non-null credentials are kept. A null argument leaves m_Credentials null, so a
			// later call takes this branch again and starts another connecting thread.
			if (m_Credentials == null)
			{
				m_Credentials = credentials;

				m_SessionStrategy.Authorize (credentials);
				// Without credentials no manager waits to be authorized: pre-auth replies are handled at once.
				if (credentials == null)
					m_StanzaQueue.SetCoreReady(true);

				// Connects off the caller's thread, once the core is ready.
				new Thread(() => {
					m_StanzaQueue.WaitCoreReady();
					m_SessionStrategy.RestartSession(Domain, Address, UseTls);
				}).Start();
			}
			else
			{
				// Later calls only report an already open session and release the queue.
				if (m_SessionStrategy.IsSessionOpen && OnSessionOpened != null)
					OnSessionOpened();
				
				m_StanzaQueue.SetCoreReady(true);
			}
		}
		
		#region Sending
		protected void EnsureSession()
		{
			// If we're torndown, or retry has detected a no-retry state, don't open sessions
			if (m_Torndown || m_NoRetryState)
			{
				return;
			}

			// The lock keeps two callers from both seeing a closed session and opening two
			// sessions.
			lock(m_SessionLock) {
				if (!m_SessionStrategy.IsSessionOpen)
				{
					Logger.Info ("Opening new session");
					m_SessionStrategy.OpenSession(Domain, Address, UseTls);
				}
				else
				{
					// Stop any in-progress retries and reset the backoff whenever the network is available
					ResetRetryBackoff ();
				}
			}
		}

		public void SendStanza(OutgoingXmppStanza stanza)
		{
			if (m_Torndown) {
				return;
			}
			else {
				// The enqueue runs on the worker thread and EnsureSession on the caller's, so the
				// session may be requested before the stanza is queued.
				m_Worker.Dispatch (() => { m_StanzaQueue.EnqueueStanza (stanza); });
				EnsureSession ();
			}
		}
		#endregion

		#region Receiving
		private void StanzaTimedOut()
		{
			// An unanswered stanza is treated as a dead connection, so the session is closed.
			m_SessionStrategy.CloseSession ();
		}
		
		private void IncomingStanza(System.Xml.XmlReader reader)
		{
			StanzaRouter.HandleIncomingStream (reader);
		}

		private void OutgoingIqExpected(OutgoingXmppIq iq) {
			if (OnOutgoingIqExpected != null) {
				OnOutgoingIqExpected.Invoke(iq);
			}
		}
		#endregion

		#region Connection Logic

		protected void ResetRetryBackoff()
		{
			m_RetryConnectionTime = 100;
		}

		protected void UpdateRetryBackoff()
		{
			// Integer growth by 1.5: 100 becomes 150, then 225, 337, 505. The first retry after a
			// reset waits 150 ms, since this runs before the delay is read.
			m_RetryConnectionTime = (m_RetryConnectionTime * 3) / 2;
		}
		
		protected void ExecuteConnectionRetry()
		{
			ExecuteConnectionRetry (0);
		}

		private void ExecuteConnectionRetry (long manualDelay)
		{
			if (m_Torndown)
			{
				return;
			}
			
			lock(m_RetryLock)
			{
				// Only one retry timer may be pending. Later calls return here until it fires,
				// except a server-required delay, which replaces a pending normal retry below.
				if (m_RetryRunning && manualDelay == 0)
				{
					return;
				}

				m_RetryRunning = true;
				long delay = manualDelay;
				bool resetNoRetry = true;

				// If we're in an awaiting-manual-delay state, don't do the timer, and keep the retry state blocked
				if (manualDelay == 0)
				{
					UpdateRetryBackoff ();
					delay = m_RetryConnectionTime;
					resetNoRetry = false;
				}
				else
				{
					// A server-required delay blocks EnsureSession until its own timer fires and
					// clears the flag.
					m_NoRetryState = true;
				}

				Logger.Info (String.Format("Retrying connection in {0}ms", delay));
				// The pending timer is stopped and replaced, so only the newest delay can fire.
				if (m_RetryTimer != null)
				{
					m_RetryTimer.Change(Timeout.Infinite, Timeout.Infinite);
					m_RetryTimer.Dispose();
					m_RetryTimer = null;
				}
				
				m_RetryTimer = new Timer((state) => {
					
					lock(m_RetryLock)
					{
						// A normal retry firing while retries are blocked (a server-required delay
						// has replaced it, or a bad version) leaves things as they are.
						if (!resetNoRetry && m_NoRetryState)
							return;
						if (m_RetryTimer != null)
						{
							m_RetryTimer.Change(Timeout.Infinite, Timeout.Infinite);
							m_RetryTimer.Dispose();
							m_RetryTimer = null;
						}
						
						m_RetryRunning = false;
					}

					// Only a server-required timer clears the block; normal retries leave a
					// bad-version block in place.
					if(resetNoRetry)
						m_NoRetryState = false;

					EnsureSession ();
				}, null, delay, Timeout.Infinite);
			}
		}
		#endregion

		/// <summary>
		/// Resetting the backoff means the next failure again waits 150 ms.
		/// </summary>
		private void SessionStarted(long servertime)
		{
			if (servertime > 0) {
				ServerTime.Synchronize(servertime);
				if (OnServerTimeReceived != null) {
					OnServerTimeReceived();
				}
			}

			ResetRetryBackoff ();
			if (OnSessionOpened != null)
				OnSessionOpened();
		}
		
		private void SessionEnded()
		{
			m_StanzaQueue.SessionEnded ();
			ExecuteConnectionRetry ();
		}

		private void SessionError(Exception e)
		{
			// Every error first tells the queue the session is gone; the branches below decide
			// whether and when to reconnect.
			m_StanzaQueue.SessionEnded ();

			if (e is NotAuthorizedException) {
				// An authorization failure schedules no retry.
				if (OnAuthorizationFailed != null)
				{
					OnAuthorizationFailed();
				}
			}
			else if (e is BadVersionException) {
				// No retry is scheduled and the flag stays set, so sessions stay refused until a
				// server-required backoff timer clears it.
				m_NoRetryState = true;
				BadVersionException ex = e as BadVersionException;
				
				if (OnBadVersion != null)
				{
					OnBadVersion(ex.Message, ex.Link);
				}
			}
			else if (e is BackoffRequiredException) {
				// The backoff is in seconds: 30 becomes a 30000 ms timer that replaces any pending
				// normal retry.
				BackoffRequiredException ex = e as BackoffRequiredException;
				if (OnRequireBackoff != null) {
					OnRequireBackoff(ex.Backoff);
				}
				
				// Block retries until after the backoff
				ExecuteConnectionRetry (ex.Backoff * 1000);
			}
			else if (e is ConnectionRedirectException) {
				ConnectionRedirectException ex = e as ConnectionRedirectException;
				// The redirect replaces the configured address and TLS flag permanently, and a
				// normal retry then connects there.
				m_ServerAddress.Value = new DnsEndPoint(ex.Host, ex.Port);
				m_UseTls = ex.UseTls;
				ExecuteConnectionRetry ();
			}
			else {
				ExecuteConnectionRetry ();
			}
		}

		private void SessionRedirected(string host, int port, bool useTls, long duration)
		{
			// With a duration of 60, Address and UseTls return these values for the next minute of
			// local time, then fall back.
			m_TempServerAddress = new DnsEndPoint (host, port);
			m_TempUseTls = useTls;
			m_TempExpiry = DateTime.Now.AddSeconds (duration);
		}
	}
}
