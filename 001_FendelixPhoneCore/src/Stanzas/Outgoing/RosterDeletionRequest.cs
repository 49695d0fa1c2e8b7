/*
 * Builds a set IQ whose query in the fendelix:iq:friend namespace carries one remove element per
 * jid. Two requests count as duplicates when they remove the same jids in the same order.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System;

namespace Fendelix.Phone.Core.Stanzas.Outgoing
{
	public class RosterDeletionRequest: OutgoingXmppIq
	{
		public List<string> ContactsToRemove { get {return m_ContactsToRemove;} }
		List<string> m_ContactsToRemove;
		const string NS = "fendelix:iq:friend";

		/// <summary>
		/// The list reference is stored as given, so later changes to that list affect both the
		/// written query and IsDuplicate.
		/// </summary>
		public RosterDeletionRequest (List<string> contactsToRemove): base("set")
		{
			m_ContactsToRemove = contactsToRemove;
		}

		public override void WriteInnerIq (XmlWriter writer)
		{
			/*
			 *	<query xmlns='fendelix:iq:friend'>  
    		*		<remove jid="..." />  
  			*		[ ... <remove/> repeats as needed ... ]  
  			*	</query>  
  			*/
			writer.WriteStartElement ("query", NS);
			for (int i = 0; i < m_ContactsToRemove.Count; i++) {
				writer.WriteStartElement ("remove");
				writer.WriteAttributeString ("jid", m_ContactsToRemove [i]);
				writer.WriteEndElement ();
			}
			writer.WriteEndElement ();

		}
		public override void ParseInnerIq (System.Xml.XmlReader reader)
		{
		}

		public override bool IsDuplicate (OutgoingXmppStanza stanza)
		{
			if (stanza is RosterDeletionRequest) {
				List<string> target=((RosterDeletionRequest)stanza).ContactsToRemove;
				// The comparison is order-sensitive: ["a","b"] against ["b","a"] matches on count
				// but fails at index 0, so the two are not duplicates.
				if(target.Count.Equals(m_ContactsToRemove.Count))
				{
					for(int i=0;i<target.Count;i++)
					{
						if(!target[i].Equals(m_ContactsToRemove[i]))
							return false;
					}
					return true;
				}
			}
			return false;
		}
	}
}
