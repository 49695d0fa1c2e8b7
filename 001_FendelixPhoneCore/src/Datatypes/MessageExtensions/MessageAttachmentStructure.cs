namespace Fendelix.Phone.Core.Datatypes.MessageExtensions
{
    /// <summary>
    /// Base of the structured forms of message attachments (body, typing, content, group info and
    /// so on). Each form turns itself into MessageAttachment rows with Create and is rebuilt with
    /// Extract; the XML writers take this base type.
    /// </summary>
    public abstract class MessageAttachmentStructure
    {
    }
}
