using System;
using System.Collections.Generic;
using System.Xml;
using Fendelix.Phone.Core.Stanzas.Incoming;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
	/// <summary>
	/// Quality-of-service exchange with the server. It acknowledges received messages by id and can
	/// ask for the messages stored while the client was away; the reply carries them as history
	/// together with the polling interval.
	/// </summary>
	public class QosRequest : OutgoingXmppIq
	{
		private const string NS = "fendelix:iq:QoS";

		private List<string> m_AckedIds;
		private bool m_RequestHistory;
		private bool m_StreamInit;

		private long m_PollingInterval = 60000;
		private List<IncomingMessage> m_MessagesFlushed;
		private bool m_IsMoreAvailable;

		/// <summary>
		/// Milliseconds, from the reply; 60000 until a reply names one.
		/// </summary>
		public long PollingInterval
		{
			get { return m_PollingInterval; }
		}

		/// <summary>
		/// The history messages the reply carried, in the order they came; null until a reply with
		/// history is parsed.
		/// </summary>
		public List<IncomingMessage> MessagesFlushed
		{
			get { return m_MessagesFlushed; }
		}

		public bool IsMoreAvailable
		{
			get { return m_IsMoreAvailable; }
		}

		public bool StreamInit
		{
			get { return m_StreamInit; }
		}

		/// <summary>
		/// The stream-init request: message acks on and stored history attached to the reply. It
		/// writes exactly what the authorized stream init writes literally.
		/// </summary>
		public QosRequest()
			: base("set")
		{
			m_AckedIds = new List<string>();
			m_RequestHistory = true;
			m_StreamInit = true;
		}

		/// <summary>
		/// Acknowledges one live message.
		/// </summary>
		public QosRequest(IncomingMessage message)
			: base("set")
		{
			m_AckedIds = new List<string>();
			m_AckedIds.Add(message.MsgId);
		}

		/// <summary>
		/// Acknowledges a batch of history messages, and asks for the next batch when the server
		/// said more is available.
		/// </summary>
		public QosRequest(List<IncomingMessage> messages, bool moreAvailable)
			: base("set")
		{
			m_AckedIds = new List<string>();
			foreach (IncomingMessage message in messages)
			{
				m_AckedIds.Add(message.MsgId);
			}
			m_RequestHistory = moreAvailable;
		}

		public override void WriteInnerIq(XmlWriter writer)
		{
			// eg: <query xmlns="fendelix:iq:QoS"><msg-acks><msgid id="..." /></msg-acks><history attach="true" /></query>
			writer.WriteStartElement("query", NS);
			writer.WriteStartElement("msg-acks");
			foreach (string id in m_AckedIds)
			{
				writer.WriteStartElement("msgid");
				writer.WriteAttributeString("id", id);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			if (m_RequestHistory)
			{
				writer.WriteStartElement("history");
				writer.WriteAttributeString("attach", "true");
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Reads &lt;query xmlns="fendelix:iq:QoS" interval="MS"&gt; with an optional
		/// &lt;history more="true|false"&gt; holding message stanzas, each parsed as if it had
		/// arrived live.
		/// </summary>
		public override void ParseInnerIq(XmlReader reader)
		{
			if (!"query".Equals(reader.Name))
			{
				throw new XmlException(string.Format("Expected query got {0}", reader.Name));
			}
			if (!NS.Equals(reader.NamespaceURI))
			{
				throw new XmlException(string.Format("XMLNS does not match {0}", NS));
			}

			string interval = reader.GetAttribute("interval");
			if (interval != null)
			{
				m_PollingInterval = long.Parse(interval);
			}

			if (reader.IsEmptyElement)
			{
				return;
			}
			reader.Read();

			while (!(reader.NodeType == XmlNodeType.EndElement && "query".Equals(reader.Name)) && !reader.EOF)
			{
				if ("history".Equals(reader.Name) && reader.NodeType == XmlNodeType.Element)
				{
					m_IsMoreAvailable = "true".Equals(reader.GetAttribute("more"));
					m_MessagesFlushed = new List<IncomingMessage>();
					if (reader.IsEmptyElement)
					{
						reader.Read();
						continue;
					}
					reader.Read();
					while (!(reader.NodeType == XmlNodeType.EndElement && "history".Equals(reader.Name)) && !reader.EOF)
					{
						if (reader.NodeType == XmlNodeType.Element)
						{
							// Each stanza gets its own subtree reader, as live stanzas do, so a parser
							// cannot run past the stanza's end. Other elements are skipped by the router.
							XmlReader stanzaReader = reader.ReadSubtree();
							stanzaReader.Read();
							IncomingMessage message = IncomingStanzaRouter.ParseIncoming(stanzaReader) as IncomingMessage;
							stanzaReader.Close();
							if (message != null)
							{
								m_MessagesFlushed.Add(message);
							}
						}
						reader.Read();
					}
				}
				reader.Read();
			}
		}
	}
}
