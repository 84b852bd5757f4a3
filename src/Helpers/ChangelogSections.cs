using System.Windows;
using System.Windows.Media.Animation;

namespace BrabeVio.Helpers;

/// <summary>
/// How a changelog entry's section name renders as a badge: which brush the colour is drawn from, and where the
/// name breaks over the badge's lines.
///
/// Well-known section names are pinned to fixed colours; every other name is hashed onto the palette, so a name
/// keeps the same colour from one release to the next.
/// </summary>
public static class ChangelogSections
{
    /// <summary>The brushes a section name without a pinned colour is hashed onto.</summary>
    public static readonly IReadOnlyList<string> Palette = new[]
    {
        "AccentBlueBrush",
        "AccentGreenBrush",
        "AccentGoldBrush",
        "AccentBronzeBrush",
    };

    /// <summary>
    /// Pins the names used most often to a colour of their own, matched without regard to case. A new name that
    /// deserves a fixed colour is one more entry.
    /// </summary>
    private static readonly Dictionary<string, string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Launcher"] = "AccentBlueBrush",
        ["Delivery"] = "AccentGreenBrush",
        ["Install"] = "AccentBronzeBrush",
        ["Game"] = "AccentGoldBrush",
        ["CI"] = "AccentBronzeBrush",
        ["Valrelio X"] = "AccentGoldBrush",
        ["Renderer"] = "AccentBlueBrush",
    };

    /// <summary>The longest line a badge breaks a name onto before pushing the next word down.</summary>
    public const int BadgeLineLength = 10;

    /// <summary>
    /// The resource key of the brush a section's badge is drawn with: its pinned colour, or else an FNV-1a hash of
    /// the lower-cased name picking from <see cref="Palette"/>.
    /// </summary>
    public static string BrushKey(string section)
    {
        // The lookup trims first, so " game " still matches "Game".
        if (Known.TryGetValue(section.Trim(), out string? pinned))
        {
            return pinned;
        }
        // FNV-1a 32-bit offset basis and prime; unsigned arithmetic wraps, which the hash relies
        // on.
        uint hash = 2166136261u;
        // Lower-casing keeps the hashed colour the same whatever the name's case.
        string name = section.Trim().ToLowerInvariant();
        foreach (char character in name)
        {
            // Each UTF-16 code unit is hashed whole, not per byte.
            hash ^= character;
            hash *= 16777619u;
        }
        // An empty or blank name hashes to the offset basis and still yields a valid palette
        // entry.
        return Palette[(int)(hash % (uint)Palette.Count)];
    }

    /// <summary>
    /// The section name broken into lines of at most <see cref="BadgeLineLength"/> characters at word boundaries;
    /// a longer word stands on a line of its own.
    /// </summary>
    public static string BadgeText(string section)
    {
        List<string> lines = new();
        foreach (string word in section.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // The 1 is the joining space: "Data Migration" stays split because 4+1+9 exceeds 10.
            if (lines.Count > 0 && lines[^1].Length + 1 + word.Length <= BadgeLineLength)
            {
                lines[^1] = lines[^1] + " " + word;
            }
            else
            {
                // A word longer than the limit is never broken, so a line can exceed
                // BadgeLineLength.
                lines.Add(word);
            }
        }
        // An empty or blank section yields an empty string.
        return string.Join("\n", lines);
    }
}
