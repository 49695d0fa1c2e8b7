/*
 * Subclass whose only change is to build the base panel in password mode.
 */
namespace Fendelix.Phone.ViewComponents
{
    public class WatermarkedPasswordBox : WatermarkedTextBox
    {
        public WatermarkedPasswordBox() :
            base(true)
        {

        }
    }
}
