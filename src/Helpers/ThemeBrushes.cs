using System.Windows;
using System.Windows.Media;

namespace BrabeVio.Helpers;

public static class ThemeBrushes
{
    /// <summary>
    /// Look up a themed brush by resource key, for code that reads brushes in
    /// code-behind rather than XAML. Falls back to gray when the key is missing.
    /// </summary>
    public static Brush Get(string key)
    {
        // With no Application the lookup is skipped; a non-brush resource under the key also falls
        // back.
        if (Application.Current?.TryFindResource(key) is Brush brush) return brush;
        return Fallback;
    }

    /// <summary>
    /// A frozen solid brush, used for the fallback.
    /// </summary>
    private static Brush MakeFrozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Freezing makes the shared fallback immutable, so one instance can serve every caller
        // across threads.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// It is initialised with the other statics before any Get call, so Get never returns null.
    /// </summary>
    private static readonly Brush Fallback = MakeFrozen(Colors.Gray);
}
