/*
 * An incoming message parsed the same way, tagged with the ErrorMessage type.
 */
namespace Fendelix.Phone.Core.Stanzas.Incoming
{
    public class IncomingErrorMessage : IncomingMessage {
        public IncomingErrorMessage() : base(Type.ErrorMessage) { }
    }
}
