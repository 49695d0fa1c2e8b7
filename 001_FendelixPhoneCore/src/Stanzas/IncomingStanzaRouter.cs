/*
 * Reads message stanzas from an XML stream and picks an incoming stanza class from each message's
 * type attribute. It lets that object parse itself, then hands it to OnStanzaReceived subscribers.
 */
using System.Xml;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Stanzas.Incoming;

namespace Fendelix.Phone.Core.Stanzas
{
	public class IncomingStanzaRouter
	{
		public delegate void StanzaReceived(IncomingStanzaRouter router, IncomingXmppStanza message);
		
		/// <summary>
		/// Starts with a no-op handler so the event can be invoked without a null check.
		/// </summary>
		private event StanzaReceived onStanzaReceived = delegate(IncomingStanzaRouter a, IncomingXmppStanza b) { };
		public event StanzaReceived OnStanzaReceived {
			add {
				onStanzaReceived += value;
			}
			remove {
				onStanzaReceived -= value;
			}
		}

		public void HandleIncomingStream(XmlReader reader)
		{	
			while (true) {
				IncomingXmppStanza incomingMessage = ParseIncoming(reader);
				// ParseIncoming returns null for any element other than message or msg, and that
				// null result ends the loop.
				if (incomingMessage == null) {
					return;
				}
				onStanzaReceived(this, incomingMessage);
			}
		}
		
		public static IncomingXmppStanza ParseIncoming(XmlReader reader)
		{
			IncomingXmppStanza result = null;
			string name = reader.Name;
			// Body elements are stepped over with Read until the reader reaches a node with
			// another name.
			while("body".Equals(name))
			{
				reader.Read();
				name = reader.Name;
			}
			
			if ("message".Equals (name) || "msg".Equals (name)) {
				switch (reader.GetAttribute ("type")) {
				// Chat, is-typing, pic and groupchat all map to IncomingChatMessage, and unknown
				// types get IncomingUnidentifiedMessage.
				case "chat":
					result = new IncomingChatMessage ();
					break;
				case "receipt":
					result = new IncomingReceiptMessage ();
					break;
				case "is-typing":
					result = new IncomingChatMessage ();
					break;
				case "pic":
					result = new IncomingChatMessage ();
					break;
				case "groupchat":
					result = new IncomingChatMessage ();
					break;
				case "error":
					result = new Incoming.IncomingErrorMessage(); 
					break;
				default:
					result = new IncomingUnidentifiedMessage ();
					break;
				}
			} else {
				reader.Skip ();
			}
			if (result != null) {
				result.ParseIncomingStanza (reader);
			}
			return result;
		}
	}
}
