using System;
using System.Linq;
using System.Xml;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Helpers;

namespace Fendelix.Phone.Core.Stanzas.Incoming
{
	/// <summary>
	/// Base for message stanzas. It accepts either a &lt;message&gt; or a &lt;msg&gt; root element.
	/// </summary>
	public abstract class IncomingMessage : IncomingXmppStanza
	{
		protected bool m_RequestDeliveryReceipt;
		protected bool m_RequestReadReceipt;
		protected DateTime m_Timestamp;

		protected Jid m_To;
		protected Jid m_From;
		protected Jid m_Bin;
		protected string m_Id;

		protected IncomingMessage(Type type)
			: base(type)
		{
		}

        public bool RequestDeliveryReceipt
        {
            get
            {
                return m_RequestDeliveryReceipt;
            }
        }

        protected bool m_NeedsAck;
        public bool NeedsAck
        {
            get { return m_NeedsAck; }
        }

	

		public string ToId
		{
			get
			{
				if (m_To != null)
				{
					return m_To.Identifier;
				}
				else
				{
					return null;
				}
			}
		}

		/// <summary>
		/// The identifier of the person who sent the message
		/// </summary>
		public string FromId
		{
			get
			{
				if (m_From != null)
				{
					return m_From.Identifier;
				}
				else
				{
					return null;
				}
			}
		}

		/// <summary>
		/// The identifier of the conversation in which is bin is the message was sent
		/// </summary>
		public string BinId
		{
			get
			{
				if (m_Bin != null)
				{
					return m_Bin.Identifier;
				}
				else
				{
					return null;
				}
			}
		}

		public string MsgId
		{
			get
			{
				return m_Id;
			}
		}


		/// <summary>
		/// Throws unless the reader is on a message start. A missing id gets a new GUID, so every
		/// message has an id.
		/// </summary>
		public override void ParseIncomingStanza(System.Xml.XmlReader reader)
		{
			if (!"message".Equals(reader.Name) && !"msg".Equals(reader.Name))
			{
				throw new XmlException("Not at start of message");
			}

			m_From = Jid.FromString(reader.GetAttribute("from"));
			string toAttribute = reader.GetAttribute("to");
			if (toAttribute != null)
			{
				m_To = Jid.FromString(toAttribute);
			}

			m_Id = reader.GetAttribute("id");
			if (m_Id == null)
			{
				m_Id = Guid.NewGuid().ToString();
			}

			// The default time is local arrival time, replaced if a fendelix tag is present.
			m_Timestamp = DateTime.Now;
			//Must be in a message tag or msg tag to accept these elements

			reader.Read();
			while (reader.ReadState != ReadState.EndOfFile && (reader.NodeType != XmlNodeType.EndElement || (!"message".Equals(reader.Name) && !"msg".Equals(reader.Name))))
			{
				if ("fendelix".Equals(reader.Name))
				{
					string timestampStr = reader.GetAttribute("timestamp");
					if (timestampStr == null)
					{
						// A fendelix tag without a timestamp dates the message 3,560 days back. A
						// timestamp that is not numeric makes Int64.Parse throw.
						m_Timestamp = DateTime.Now.Subtract(TimeSpan.FromDays(3560));
					}
					else
					{
						m_Timestamp = DateUtils.FromUnixEpochMillis(Int64.Parse(timestampStr));
					}

					// An ack is needed unless qos is exactly "false", so a missing qos still needs
					// an ack. With no fendelix tag at all, no ack is needed.
					m_NeedsAck = !"false".Equals(reader.GetAttribute("qos"));
				}
				else
				{
					// ParseChildElement must move the reader past the child, which is why this
					// branch continues without a Read. Overrides that fail to advance it would
					// loop forever.
					this.ParseChildElement(reader);

					continue;
				}
				reader.Read();
				continue;
			}

			// Consumes the closing tag, so the next stanza is read from after it.
			if (reader.NodeType == XmlNodeType.EndElement)
			{
				if ("message".Equals(reader.Name) || "msg".Equals(reader.Name))
				{
					//this means we have finished parsing the message and we are at the end, so we can move forward
					reader.Read();
				}


			}

			this.DoneParsing();
		}

		protected virtual void ParseChildElement(XmlReader reader)
		{
			if ("request".Equals(reader.Name) && "fendelix:message:receipt".Equals(reader.NamespaceURI))
			{
				m_RequestDeliveryReceipt = "true".Equals(reader.GetAttribute("d"));
				m_RequestReadReceipt = "true".Equals(reader.GetAttribute("r"));
			}
			else if ("g".Equals(reader.Name))
			{
                m_Bin = Jid.FromString(reader.GetAttribute("jid"));
			}


			reader.Skip();
		}

		/// <summary>
		/// A message with no &lt;g&gt; element belongs to the sender's own conversation.
		/// </summary>
		protected virtual void DoneParsing()
		{
			if (m_Bin == null)
			{
                m_Bin = m_From;
			}
		}
	}
}
