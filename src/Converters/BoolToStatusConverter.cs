/*
 * Turns a bound bool into the text Online or Offline. Only a boxed true reads Online, and
 * converting back throws NotSupportedException.
 */
using System.Globalization;
using System.Windows.Data;

namespace BrabeVio.Converters;

public class BoolToStatusConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        bool isOnline = value is bool b && b;
        return isOnline ? "Online" : "Offline";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
