/*
 * Abstract message that carries the name of a changed property along with the sender and target
 * handled by MessageBase. Its constructors differ only in which base constructor they call, and
 * each stores the given name as is.
 */
using GalaSoft.MvvmLight.Messaging;

namespace GalaSoft.MvvmLight.Messaging
{
    public abstract class PropertyChangedMessageBase : MessageBase
    {
        protected PropertyChangedMessageBase(object sender, string propertyName)
            : base(sender)
        {
            PropertyName = propertyName;
        }

        protected PropertyChangedMessageBase(object sender, object target, string propertyName)
            : base(sender, target)
        {
            PropertyName = propertyName;
        }

        protected PropertyChangedMessageBase(string propertyName)
        {
            PropertyName = propertyName;
        }

        /// <summary>
        /// Gets the name of the property that changed.
        /// </summary>
        public string PropertyName
        {
            get;
            // Protected setter: only derived messages can change the name after construction.
            protected set;
        }
    }
}
