/*
 * Maps a bool to Visibility for bindings and back: true gives Visible, false or a non-bool gives
 * Collapsed, a non-Visibility target gives null, and ConvertBack yields true only for Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Fendelix.Phone.Converter
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value gives Collapsed before the target type is checked, so a null source
            // hides the element whatever the target type.
            if (value == null)
                return Visibility.Collapsed;

            if (!targetType.Equals(typeof(Visibility)))
                return null;

            if (value is bool && (bool)value)
                return Visibility.Visible;

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || !(value is Visibility))
                return null;

            var visibilityValue = value as Visibility?;

            if (targetType.Equals(typeof(bool)))
                return visibilityValue == Visibility.Visible;

            return null;
        }
    }
}
