/*
 * Code-behind for a conversation bubble user control, whose constructor does no work.
 */
using System.Windows;
using System.Windows.Controls;

namespace Fendelix.Phone.ViewComponents
{
    public partial class ConvoBubble : UserControl
    {
        public ConvoBubble()
        {
        }
    }
}
