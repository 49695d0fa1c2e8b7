/*
 * Lets a page transition be set up from markup with a Storyboard: the Storyboard dependency
 * property holds it, and GetTransition pairs it with the element being animated in a toolkit
 * Transition.
 */
using System.Windows;
using Microsoft.Phone.Controls;
using System.Windows.Media.Animation;

namespace Fendelix.Phone
{
    public class StoryboardTransition : TransitionElement
    {
        public const string StoryboardPropertyName = "Storyboard";

        public static readonly DependencyProperty StoryboardProperty = DependencyProperty.Register(StoryboardPropertyName, typeof(Storyboard), typeof(StoryboardTransition), null);

        public Storyboard Storyboard
        {
            get
            {
                return (Storyboard)this.GetValue(StoryboardProperty);
            }

            set
            {
                this.SetValue(StoryboardProperty, value);
            }
        }

        /// <summary>
        /// The property is read on each call, so a storyboard swapped in later is used by the next
        /// transition.
        /// </summary>
        public override ITransition GetTransition(UIElement element)
        {
            return new Transition(element, this.Storyboard);
        }
    }
}
