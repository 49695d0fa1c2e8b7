/*
 * Renders a UI element's visual tree as indented text for inspecting layout, one line per element
 * with its type name, the bounds a 100x100 rectangle gets under its render transform, and its
 * desired size, clip and render size. The public overload starts the private recursion at level 0
 * and returns the filled builder. A separate depth-first search returns the first descendant of an
 * exact runtime type.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Text;

namespace Fendelix.Phone.ViewComponents
{
    public class LayoutHelper
    {
        public static StringBuilder PrintElements(UIElement parent)
        {
            StringBuilder builder = new StringBuilder();
            PrintElements(parent, builder, 0);
            return builder;
        }

        private static void PrintElements(UIElement parent, StringBuilder sb, int level)
        {
            string spacer = "";
            // One space per depth level: a grandchild at level 2 gets two leading spaces.
            for (int i = 0; i < level; i++)
                spacer += " ";

            int count = VisualTreeHelper.GetChildrenCount(parent);

            sb.AppendLine(string.Format("{0}{1}, transform={2}, desiredSize={3}, clip={4}, renderSize={5}",
                spacer, parent.GetType().FullName, parent.RenderTransform.TransformBounds(new Rect(0,0,100,100)), parent.DesiredSize, parent.Clip, parent.RenderSize));

            if (count > 0)
                for (int i = 0; i < count; i++)
                {
                    VisualTreeHelper.GetChild(parent, i);
                    UIElement child = VisualTreeHelper.GetChild(parent, i) as UIElement;
                    PrintElements(child, sb, level + 1);
                }
        }

        UIElement FindElementRecursive(FrameworkElement parent, Type targetType)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            UIElement returnElement = null;

            if (childCount > 0)
                for (int i = 0; i < childCount; i++)
                {
                    Object element = VisualTreeHelper.GetChild(parent, i);
                    // Exact type match, so subclasses of targetType are not found; each child is
                    // tested before its own subtree, and null is returned when nothing matches.
                    if (element.GetType() == targetType)
                        return element as UIElement;

                    returnElement = FindElementRecursive(VisualTreeHelper.GetChild(parent, i) as FrameworkElement, targetType);
                    if (returnElement != null)
                        return returnElement;
                }

            return returnElement;
        }
    }
}
