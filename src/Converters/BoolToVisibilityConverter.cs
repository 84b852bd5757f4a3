/*
 * Shows an element for a bound true and collapses it for anything else, null included. Converting
 * back is the mirror of this.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BrabeVio.Converters;

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Both Hidden and Collapsed come back as false.
        return value is Visibility.Visible;
    }
}
