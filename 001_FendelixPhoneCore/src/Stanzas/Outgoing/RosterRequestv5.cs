/*
 * Asks the server for roster changes since a stored timestamp and collects the reply into four
 * lists: updated contacts, removed contact ids, updated groups and removed group ids. The caller
 * constructs it with the last known timestamp and sends it. After the reply is parsed, the caller
 * reads TimeStamp and stores it for the next request.
 */
using System.Collections.Generic;
using System.Xml;
using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
	public class RosterRequestv5 : OutgoingXmppIq
	{
		const string NS = "jabber:iq:roster";

		long m_OldTimeStamp;
		long m_NewTimeStamp;

		List<Contact> m_UpdatedContacts;
		List<string> m_RemovedContacts;
		List<Contact> m_UpdatedGroups;
		List<string> m_RemovedGroups;

		public List<Contact> UpdatedContacts
		{
			get { return m_UpdatedContacts; }
		}

		public List<string> RemovedContacts
		{
			get { return m_RemovedContacts; }
		}

		public List<Contact> UpdatedGroups
		{
			get { return m_UpdatedGroups; }
		}

		public List<string> RemovedGroups
		{
			get { return m_RemovedGroups; }
		}

		public long TimeStamp
		{
			get { return m_NewTimeStamp; }
		}

		/// <summary>
		/// A timeStamp of 0 or less sends no ts attribute, so the request asks without a starting
		/// point.
		/// </summary>
		public RosterRequestv5( long timeStamp )
			: base( "get" )
		{
			m_OldTimeStamp = timeStamp;
			m_UpdatedContacts = new List<Contact>();
			m_RemovedContacts = new List<string>();
			m_UpdatedGroups = new List<Contact>();
			m_RemovedGroups = new List<string>();
		}

		public override void WriteInnerIq( XmlWriter writer )
		{
			writer.WriteStartElement( "query", NS );
			writer.WriteAttributeString( "p", "5" );
			if ( m_OldTimeStamp > 0 )
			{
				writer.WriteAttributeString( "ts", "" + m_OldTimeStamp );
			}
			writer.WriteEndElement();
		}

		public override void ParseInnerIq( XmlReader reader )
		{
			if ( !"query".Equals( reader.Name ) )
			{
				reader.Read();
				throw new XmlException( string.Format( "Expected query got {0}", reader.Name ) );
			}
			if ( !NS.Equals( reader.NamespaceURI ) )
			{
				reader.Read();
				throw new XmlException( string.Format( "XMLNS does not match {0}", NS ) );
			}

			// When ts is missing or not a number, long.Parse throws. The old timestamp is then
			// kept and no items are read, so all four lists stay empty.
			try
			{
				m_NewTimeStamp = long.Parse( reader.GetAttribute( "ts" ) );
			}
			catch ( System.Exception )
			{
				m_NewTimeStamp = m_OldTimeStamp;
				return;
			}

			reader.Read();

			// Consumes nodes until the closing query element or the end of input. Each recognised
			// child adds one entry, and unknown elements are skipped.
			while ( !(reader.NodeType == XmlNodeType.EndElement && "query".Equals( reader.Name )) && !reader.EOF )
			{
				if ( "item".Equals( reader.Name ) )
				{
					Contact contact = XmppCommon.ParseContact( reader, true );
					if ( contact != null )
					{
						m_UpdatedContacts.Add( contact );
					}
				}
				else if ( "remove".Equals( reader.Name ) )
				{
					// Only the jid attribute is kept, and it is null if the element lacks one.
					m_RemovedContacts.Add( reader.GetAttribute( "jid" ) );
				}
				else if ( "g".Equals( reader.Name ) )
				{
					Contact contact = XmppCommon.ParseGroup( reader, true );
					if ( contact != null )
					{
						m_UpdatedGroups.Add( contact );
					}
				}
				else if ( "remove-group".Equals( reader.Name ) )
				{
					m_RemovedGroups.Add( reader.GetAttribute( "jid" ) );
				}

				reader.Read();
			}
		}

		/// <summary>
		/// Any other roster request counts as a duplicate, whatever its timestamp.
		/// </summary>
		public override bool IsDuplicate( OutgoingXmppStanza stanza )
		{
			return stanza is RosterRequestv5;
		}
	}
}
