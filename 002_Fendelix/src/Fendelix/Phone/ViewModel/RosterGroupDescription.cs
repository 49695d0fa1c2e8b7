/*
 * Groups roster list items under the first character of a contact view model's display name,
 * putting any other item in no group (null).
 */
using Fendelix.Phone.Core;
using System.Globalization;
using System.ComponentModel;

namespace Fendelix.Phone.ViewModel
{
    class RosterGroupDescription : GroupDescription
    {
        public override object GroupNameFromItem(object item, int level, CultureInfo culture)
        {
            if (item is ContactViewModel)
                return new string((item as ContactViewModel).DisplayName[0], 1);
            else
                return null;
        }
    }
}
