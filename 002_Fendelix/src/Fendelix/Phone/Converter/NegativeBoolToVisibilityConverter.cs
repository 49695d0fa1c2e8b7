/*
 * Binding converter that makes an element Visible when the bound bool is false and Collapsed
 * otherwise; ConvertBack maps Visible to false and any other Visibility to true.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Fendelix.Phone.Converter
{
    public class NegativeBoolToVisibilityConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any target type other than Visibility gets null instead of a value.
            if (!targetType.Equals(typeof(Visibility)))
                return null;

            // Values that are not bool, including null, fall through to Collapsed.
            if (value is bool && (bool)value == false)
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || !(value is Visibility))
                return null;

            var visibility = value as Visibility?;

            // ConvertBack only serves a Boolean target; any other target type gets null.
            if (targetType.Equals(typeof(Boolean)))
            {
                return visibility == Visibility.Visible ? false : true;
            }
            else
                return null;
        }

        #endregion
    }
}
