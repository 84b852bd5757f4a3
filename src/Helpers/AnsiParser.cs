/*
 * Turns one line of terminal output into styled spans by copying plain characters into a buffer.
 * At each CSI sequence ending in 'm', it flushes the buffer as a span carrying the current colour
 * and bold state, and Apply then updates that state. Strip reuses Parse to recover only the
 * visible text. Apply relies on FromPalette, Level and Clamp to turn SGR codes into AnsiColor
 * values. All state is local to a call.
 */
using System.Text;

namespace BrabeVio.Helpers;

/// <summary>
/// Splits a line of console output into spans by its SGR escape sequences. Only foreground colour and bold are
/// kept; background colours are skipped over and any other control sequence is dropped from the text.
/// </summary>
public static class AnsiParser
{
    private const char Escape = '\u001B';

    public static IReadOnlyList<AnsiSpan> Parse(string line)
    {
        List<AnsiSpan> spans = new();
        if (string.IsNullOrEmpty(line))
        {
            return spans;
        }

        AnsiColor? foreground = null;
        bool bold = false;
        StringBuilder text = new();
        int position = 0;
        while (position < line.Length)
        {
            // Only ESC followed by '[' starts a sequence; a lone ESC falls through and is kept as
            // ordinary text.
            if (line[position] == Escape && position + 1 < line.Length && line[position + 1] == '[')
            {
                int end = position + 2;
                // Parameter bytes are skipped up to the first character in the '@'..'~' range,
                // which IsFinal treats as the terminator.
                while (end < line.Length && !IsFinal(line[end]))
                {
                    end++;
                }
                if (end >= line.Length)
                {
                    // An unterminated sequence ends the line.
                    break;
                }
                // Sequences with any other final character, such as cursor movement, are consumed
                // without a span or a state change.
                if (line[end] == 'm')
                {
                    // Flushing before Apply gives the text already collected the style that was in
                    // force while it was read.
                    if (text.Length > 0)
                    {
                        spans.Add(new AnsiSpan(text.ToString(), foreground, bold));
                        text.Clear();
                    }
                    Apply(line.Substring(position + 2, end - position - 2), ref foreground, ref bold);
                }
                position = end + 1;
            }
            else
            {
                text.Append(line[position]);
                position++;
            }
        }

        if (text.Length > 0)
        {
            spans.Add(new AnsiSpan(text.ToString(), foreground, bold));
        }
        return spans;
    }

    /// <summary>The line's text with every escape sequence removed.</summary>
    public static string Strip(string line)
    {
        // A line without ESC is returned as is without parsing; null comes back as an empty
        // string.
        if (string.IsNullOrEmpty(line) || line.IndexOf(Escape) < 0)
        {
            return line ?? "";
        }
        StringBuilder text = new(line.Length);
        foreach (AnsiSpan span in Parse(line))
        {
            text.Append(span.Text);
        }
        return text.ToString();
    }

    private static bool IsFinal(char c) => c >= '@' && c <= '~';

    private static void Apply(string parameters, ref AnsiColor? foreground, ref bool bold)
    {
        string[] parts = parameters.Split(';');
        int[] codes = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            // An empty parameter counts as 0, so a bare ESC[m or a trailing ';' resets; a
            // non-numeric one becomes -1, which matches no case.
            codes[i] = parts[i].Length == 0 ? 0 : int.TryParse(parts[i], out int code) ? code : -1;
        }

        for (int i = 0; i < codes.Length; i++)
        {
            int code = codes[i];
            switch (code)
            {
                case 0:
                    foreground = null;
                    bold = false;
                    break;
                case 1:
                    bold = true;
                    break;
                case 22:
                    bold = false;
                    break;
                case >= 30 and <= 37:
                    foreground = AnsiColor.Named(code - 30);
                    break;
                case 38:
                    // 38;2;r;g;b needs four more codes and 38;5;n two; when they are missing,
                    // nothing changes and the following codes are read on their own.
                    if (i + 4 < codes.Length && codes[i + 1] == 2)
                    {
                        foreground = AnsiColor.Rgb(Clamp(codes[i + 2]), Clamp(codes[i + 3]), Clamp(codes[i + 4]));
                        i += 4;
                    }
                    else if (i + 2 < codes.Length && codes[i + 1] == 5)
                    {
                        foreground = FromPalette(codes[i + 2]);
                        i += 2;
                    }
                    break;
                case 39:
                    foreground = null;
                    break;
                case 48:
                    // Background colours are not rendered; skip their arguments.
                    if (i + 1 < codes.Length && codes[i + 1] == 2)
                    {
                        i += 4;
                    }
                    else if (i + 1 < codes.Length && codes[i + 1] == 5)
                    {
                        i += 2;
                    }
                    break;
                case >= 90 and <= 97:
                    // Bright colours 90..97 map to named indexes 8..15.
                    foreground = AnsiColor.Named(code - 90 + 8);
                    break;
            }
        }
    }

    private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);

    /// <summary>Maps an index of the 256-colour palette: named colours, the 6x6x6 cube, then the grey ramp.</summary>
    private static AnsiColor FromPalette(int n)
    {
        // Negative indexes are taken as 0; 0..15 stay named colours.
        if (n < 16)
        {
            return AnsiColor.Named(Math.Max(n, 0));
        }
        if (n < 232)
        {
            // For 196, cube 180 gives steps 5, 0, 0, so Rgb(255, 0, 0).
            int cube = n - 16;
            return AnsiColor.Rgb(Level(cube / 36), Level(cube / 6 % 6), Level(cube % 6));
        }
        // 232 gives grey 8 and 255 gives 238, in steps of 10; indexes past 255 are held at 255.
        byte grey = Clamp(8 + (Math.Min(n, 255) - 232) * 10);
        return AnsiColor.Rgb(grey, grey, grey);
    }

    /// <summary>
    /// Step 0 is black; steps 1..5 run 95, 135, 175, 215, 255.
    /// </summary>
    private static byte Level(int step) => (byte)(step == 0 ? 0 : 55 + step * 40);
}
