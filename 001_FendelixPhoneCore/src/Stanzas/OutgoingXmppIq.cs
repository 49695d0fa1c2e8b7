/*
 * Base class for request/response stanzas: it writes the iq envelope around subclass content and
 * parses the matching reply. WriteOutgoingStanza emits the to, type and id attributes, then calls
 * WriteInnerIq. ParseIq checks the reply's id against this stanza's Id, routes a result to
 * ParseInnerIq and an error to ParseErrorIq, and sets State. It then leaves the reader at the
 * closing iq tag.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Fendelix.Phone.Core.Stanzas
{
	public abstract class OutgoingXmppIq : OutgoingXmppStanza
	{
		string m_Destination;
		string m_Type;

		public abstract void WriteInnerIq( XmlWriter writer );
		public abstract void ParseInnerIq( XmlReader reader );

		public string Destination
		{
			get { return m_Destination; }
		}

		public string Type
		{
			get { return m_Type; }
		}

		public OutgoingXmppIq( string type )
		{
			m_Type = type;
			m_Timeout = TimeSpan.FromSeconds(15); // all IQs share a 15 second timeout period by default (can be overriden in subclasses)
		}

		public override void WriteOutgoingStanza( XmlWriter writer )
		{
			writer.WriteStartElement( "iq" );
			if ( m_Destination != null )
			{
				writer.WriteAttributeString( "to", m_Destination );
			}
			if ( m_Type != null )
			{
				writer.WriteAttributeString( "type", m_Type );
			}
			writer.WriteAttributeString( "id", this.Id );

			WriteInnerIq( writer );
			writer.WriteEndElement();
			writer.Flush();
		}

		public void ParseIq( XmlReader reader )
		{
			// Sanity
			if ( !reader.IsStartElement( "iq" ) )
			{
				throw new XmlException( "iq tag not found" );
			}

			if ( !this.Id.Equals( reader.GetAttribute( "id" ) ) )
			{
				throw new XmlException( "Wrong iq id" );
			}

			// Types other than result and error leave State unchanged.
			switch ( reader.GetAttribute("type") )
			{
				case "result":
					// A result with no child content, self-closed or not, becomes Responded
					// without calling ParseInnerIq.
					if ( !reader.IsEmptyElement )
					{
						reader.Read();
						if ( !(reader.NodeType == XmlNodeType.EndElement) )
						{
							this.ParseInnerIq( reader );
						}
					}
					this.State = STATE_RESPONDED;
					break;
				case "error":
					if ( !reader.IsEmptyElement )
					{
						reader.Read();
						if ( !(reader.NodeType == XmlNodeType.EndElement) )
						{
							this.ParseErrorIq( reader );
						}
					}
					this.State = STATE_EXCEPTION;
					break;
			}

			// Skips whatever the inner parser did not consume, so the caller's next read starts
			// after this reply.
			while ( !(reader.NodeType == XmlNodeType.EndElement && "iq".Equals( reader.Name ) ) && !reader.EOF )
			{
				reader.Read();
			}
		}

		/// <summary>
		/// Scans forward and stops at iq or at the end of input. For example, &lt;error
		/// code="404"&gt;&lt;text&gt;Not found&lt;/text&gt;&lt;/error&gt; sets ErrorCode to 404 and
		/// ErrorText to "Not found". A non-numeric code makes int.Parse throw.
		/// </summary>
		public virtual void ParseErrorIq( XmlReader reader )
		{
			while ( !"error".Equals( reader.Name ) && !reader.EOF && !"iq".Equals( reader.Name ) )
			{
				reader.Read();
			}

			if ( "error".Equals( reader.Name ) )
			{
				string strErrorCode = reader.GetAttribute( "code" );
				if ( strErrorCode != null )
				{
					this.ErrorCode = int.Parse( strErrorCode );
				}
				while ( !"text".Equals( reader.Name ) && !reader.EOF && !"iq".Equals( reader.Name ) )
				{
					reader.Read();
				}
				if ( "text".Equals( reader.Name ) )
				{
					this.ErrorText = reader.ReadInnerXml();
				}
			}
		}
	}
}
