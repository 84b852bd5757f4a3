/*
 * Renders a line of output into a TextBlock whenever the attached Text changes. A section header
 * becomes one semi-bold run, and a line without ESC is set as plain Text. Anything else is parsed
 * by AnsiParser into runs coloured through BrushFor, which resolves named colours to theme brushes
 * and RGB ones to frozen brushes. Every resolved brush goes into a static cache shared by all
 * blocks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace BrabeVio.Helpers;

/// <summary>
/// Attached property that renders one line of output into a TextBlock: ANSI colour codes become coloured runs
/// drawn from the theme's brushes, and a "== Title ==" line is drawn as a semi-bold section header.
/// </summary>
public static class AnsiText
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
        "Text", typeof(string), typeof(AnsiText), new PropertyMetadata(null, OnTextChanged));

    /// <summary>
    /// Keyed by AnsiColor's record value equality, so equal colours from different lines share one
    /// brush.
    /// </summary>
    private static readonly Dictionary<AnsiColor, Brush> Cache = new();

    public static string? GetText(DependencyObject element) => (string?)element.GetValue(TextProperty);

    public static void SetText(DependencyObject element, string? value) => element.SetValue(TextProperty, value);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock block)
        {
            return;
        }
        string line = e.NewValue as string ?? "";

        // The header test runs first, so a header line is shown verbatim even if it holds escape
        // sequences.
        if (IsSectionHeader(line))
        {
            block.Inlines.Clear();
            block.Inlines.Add(new Run(line)
            {
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrush("TextPrimaryBrush") ?? block.Foreground,
            });
            return;
        }

        // Setting Text replaces any runs left by a previous coloured line.
        if (line.IndexOf('\u001B') < 0)
        {
            block.Text = line;
            return;
        }

        block.Inlines.Clear();
        foreach (AnsiSpan span in AnsiParser.Parse(line))
        {
            Run run = new(span.Text);
            if (span.Bold)
            {
                run.FontWeight = FontWeights.SemiBold;
            }
            // A null brush leaves the run with the block's own foreground.
            Brush? brush = BrushFor(span.Foreground);
            if (brush is not null)
            {
                run.Foreground = brush;
            }
            block.Inlines.Add(run);
        }
    }

    private static bool IsSectionHeader(string line)
    {
        // More than 6 characters rules out "==  ==", whose markers would match with nothing
        // between them; "== A ==" is the shortest header.
        return line.Length > 6 && line.StartsWith("== ", StringComparison.Ordinal)
            && line.EndsWith(" ==", StringComparison.Ordinal);
    }

    private static Brush? BrushFor(AnsiColor? colour)
    {
        if (colour is null)
        {
            return null;
        }
        if (Cache.TryGetValue(colour, out Brush? cached))
        {
            return cached;
        }
        Brush? brush = colour.Index is int index
            ? NamedBrush(index)
            : Frozen(Color.FromRgb(colour.R, colour.G, colour.B));
        // A failed theme lookup is not cached, so the next line tries it again.
        if (brush is not null)
        {
            Cache[colour] = brush;
        }
        return brush;
    }

    /// <summary>The eight terminal colours, bright variants folded onto their normal ones.</summary>
    private static Brush? NamedBrush(int index) => (index % 8) switch
    {
        0 => ThemeBrush("TextMutedBrush"),
        1 => ThemeBrush("AccentRedBrush"),
        2 => ThemeBrush("AccentGreenBrush"),
        3 => ThemeBrush("AccentGoldBrush"),
        4 => ThemeBrush("AccentBlueBrush"),
        5 => Frozen(Color.FromRgb(198, 120, 221)),
        6 => Frozen(Color.FromRgb(86, 182, 194)),
        _ => ThemeBrush("TextPrimaryBrush"),
    };

    private static Brush? ThemeBrush(string key) =>
        System.Windows.Application.Current?.TryFindResource(key) as Brush;

    /// <summary>
    /// A frozen brush is read-only, so one cached instance can be shared by every run.
    /// </summary>
    private static Brush Frozen(Color colour)
    {
        SolidColorBrush brush = new(colour);
        brush.Freeze();
        return brush;
    }
}
