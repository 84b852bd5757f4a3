/*
 * Maps a bound bool to a themed brush: true gives the green accent, anything else the red.
 * ThemeBrushes falls back to gray if a key is missing.
 */
using System.Globalization;
using System.Windows.Data;
using BrabeVio.Helpers;

namespace BrabeVio.Converters;

public class BoolToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-bool value counts as offline.
        bool isOnline = value is bool b && b;
        return ThemeBrushes.Get(isOnline ? "AccentGreenBrush" : "AccentRedBrush");
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
