/*
 * An incoming message built with the UnidentifiedMessage stanza type passed to its base.
 */
using Fendelix.Phone.Core.Datatypes;
namespace Fendelix.Phone.Core.Stanzas.Incoming
{
	public class IncomingUnidentifiedMessage : IncomingMessage
	{		
		public IncomingUnidentifiedMessage (): base (IncomingXmppStanza.Type.UnidentifiedMessage)
		{
		}
	}
}
