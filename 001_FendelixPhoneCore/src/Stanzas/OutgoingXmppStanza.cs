/*
 * Base for every stanza the client sends. It gives each stanza a new GUID id, tracks its delivery
 * state and error details, and measures its timeout from the moment the object was created.
 * Subclasses write their XML in WriteOutgoingStanza, and setting State notifies OnStateChanged
 * subscribers.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Fendelix.Phone.Core.Stanzas
{
	public abstract class OutgoingXmppStanza
	{
		public const String STATE_PENDING = "Pending";
		public const String STATE_SENT = "Sent";
		public const String STATE_RESPONDED = "Responded";
		public const String STATE_EXCEPTION = "Exception";

		public const int ERROR_CODE_UNKNOWN = 101;
		public const int ERROR_CODE_STANZA_TIMEOUT = 102;
		public const int ERROR_CODE_TEXT_ERROR_RESPONSE = 103;
		public const int ERROR_CODE_DUPLICATE = 104;

		protected TimeSpan m_Timeout = TimeSpan.FromSeconds(30); // set an initial timeout of 30 seconds
		/// <summary>
		/// Set when the object is built, not when it is sent, so time spent waiting in a queue
		/// counts toward the timeout.
		/// </summary>
		protected DateTime m_StartedTime = DateTime.Now;
		protected object m_ErrorContext = null;

		public abstract void WriteOutgoingStanza( XmlWriter writer );

		public static string GetRequestId()
		{
			return Guid.NewGuid().ToString();
		}

		public static int GetRandomInt()
		{
			return m_Rand.Next();
		}

		public virtual bool IsDuplicate( OutgoingXmppStanza stanza )
		{
			return false;
		}

		public virtual bool IsStanzaTimeoutSet()
		{
			return true;
		}

		public DateTime TimeoutDue
		{
			get
			{
				return m_StartedTime.Add(m_Timeout);
			}
		}

		/// <summary>
		/// Uses strictly greater: with a 15 second timeout started at T, a now equal to T+15s is
		/// not yet timed out.
		/// </summary>
		public bool IsTimedOut( DateTime now )
		{
			return (now.Subtract(m_StartedTime) > m_Timeout);
		}

		public string Id
		{
			get;
			private set;
		}

		public string State
		{
			get
			{
				return m_State;
			}
			// Raises the event on every assignment, even when the value does not change.
			set
			{
				m_State = value;
				OnStateChanged( this, new StateChangedEventArgs( value ) );
			}
		}

		public delegate void StateChanged( OutgoingXmppStanza stanza, StateChangedEventArgs args );
		/// <summary>
		/// The empty default handler lets State raise the event with no subscribers and no null
		/// check.
		/// </summary>
		public event StateChanged OnStateChanged = delegate { };

		protected OutgoingXmppStanza()
		{
			this.Id = GetRequestId();
		}

		protected OutgoingXmppStanza( string id )
		{
			this.Id = id;
		}

		string m_State = STATE_PENDING;

		public virtual bool RetryOnSendFailure()
		{
			return true;
		}

		public int ErrorCode
		{
			get
			{
				return m_ErrorCode;
			}
			set
			{
				m_ErrorCode = value;
			}
		}

		public string ErrorText
		{
			get;
			set;
		}

		public object ErrorContext
		{
			get
			{
				return m_ErrorContext;
			}
			set
			{
				m_ErrorContext = value;
			}
		}

		/// <summary>
		/// Stays at ERROR_CODE_UNKNOWN until a parser or a caller sets it.
		/// </summary>
		protected int m_ErrorCode = ERROR_CODE_UNKNOWN;

		public bool ExpectsAck()
		{
			return true;
		}

		static Random m_Rand = new Random();
	}
}
