using BrabeVio.Models;

namespace BrabeVio.ViewModels;

/// <summary>Which changelog entry the "What's new" card shows, and how versions compare for it.</summary>
public static class WhatsNew
{
    /// <summary>A version without its "v" and surrounding space, so "v7.0.0" and "7.0.0" compare
    /// equal; null reads as empty.</summary>
    public static string Normalize(string? version)
    {
        var trimmed = (version ?? "").Trim();
        return trimmed.StartsWith('v') || trimmed.StartsWith('V') ? trimmed[1..] : trimmed;
    }

    /// <summary>The entry for the running version, or null when the changelog has none or it is
    /// the version whose card was already dismissed.</summary>
    public static ChangelogEntry? For(string current, string? seen, ChangelogDocument document)
    {
        var version = Normalize(current);
        if (version == Normalize(seen)) return null;
        return document.Entries.FirstOrDefault(e => !e.IsUnreleased && Normalize(e.Version) == version);
    }
}
