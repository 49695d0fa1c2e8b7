using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;
using Fendelix.Phone.Core.Stanzas;


namespace Fendelix.Phone.Core.Stanzas.MessageExtensions
{
    /** <summary>
    * Routes XML file to proper XML parser, returns constructed data structure
    * </summary> */
    public class MessageAttachmentXmlRouter
    {
        /** <summary>
        * Returns particular <code>MessageAttachmentXmlParser</code> object given a certain tag name
        * </summary> 
        * <param name="tagName">the type of attachment (e.g. message body, cards, etc.)</param> */
        public static MessageAttachmentXmlParser getParser(string tagName)
        {
            // Returns a new parser on every call. An unknown tag name yields null, so callers must
            // check the result.
            switch (tagName)
            {
                case "body":
                    // The body, typing and content helpers act as both parser and writer.
                    return new MessageBodyXmlHelper();

                case "sysmsg":
                    return new SystemMessageXmlParser();

                case "status":
                    return new StatusMessageXmlParser();

                case "g":
                    return new GroupAdminInfoXmlParser();

                case "is-typing":
                    return new IsTypingXmlHelper();

                case "content":
                    return new ContentMessageXmlHelper();

                default:
                    return null;
            } 
        }
        
        /** <summary>
        * Returns particular <code>MessageAttachmentXmlWriter</code> object given a certain attachment
        * </summary> 
        * <param name="attachment">the attachment to write (e.g. message body, content, etc.)</param> */
        public static MessageAttachmentXmlWriter getWriter(MessageAttachmentStructure attachment)
        {
                // Only body, typing and content attachments have a writer. System, status and
                // group attachments fall through to null even though they have parsers.
                if (attachment is MessageBody)
                    return new MessageBodyXmlHelper();
                if (attachment is IsTyping)
                    return new IsTypingXmlHelper();
                if (attachment is ContentMessage)
                    return new ContentMessageXmlHelper();
            return null;
        }
    }
}
