namespace BrabeVio.Helpers;

/// <summary>
/// A foreground colour picked by an ANSI escape sequence: either one of the sixteen named terminal colours
/// (<see cref="Index"/>) or an explicit RGB value.
/// </summary>
public sealed record AnsiColor
{
    /// <summary>
    /// Null for an RGB colour; 0-7 are the normal colours and 8-15 their bright variants.
    /// </summary>
    public int? Index { get; init; }

    public byte R { get; init; }

    public byte G { get; init; }

    public byte B { get; init; }

    public static AnsiColor Named(int index) => new() { Index = index };

    /// <summary>
    /// Leaves Index null, which is what marks the colour as RGB.
    /// </summary>
    public static AnsiColor Rgb(byte r, byte g, byte b) => new() { R = r, G = g, B = b };
}
