/*
 * Colors a changelog section by its name. ChangelogSections.BrushKey picks the resource key and
 * ThemeBrushes resolves it, falling back to gray for a missing key.
 */
using System.Globalization;
using System.Windows.Data;
using BrabeVio.Helpers;

namespace BrabeVio.Converters;

public class ChangelogSectionToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-string value is passed on as an empty section name.
        string section = value as string ?? "";
        return ThemeBrushes.Get(ChangelogSections.BrushKey(section));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
