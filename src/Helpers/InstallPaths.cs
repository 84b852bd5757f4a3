namespace BrabeVio.Helpers;

/// <summary>
/// Path comparisons for launcher-managed install paths (data roots, redirected
/// folders). Normalization matters because the same folder can arrive as
/// "D:\ValrelioGame", "D:\ValrelioGame\", or "D:\ValrelioGame\." and NTFS treats them as equal,
/// while string comparison does not. Left unnormalized, a move or an overwrite to
/// "the same" place takes a copy path whose own cleanup deletes the data being
/// copied.
/// </summary>
public static class InstallPaths
{
    /// <summary>
    /// Normalizes a path for comparison: full resolution (collapses "." segments)
    /// and no trailing directory separator (keeps a drive root like "D:\\" as
    /// distinct from "D:"). Case is left alone so the callers decide how to compare.
    /// </summary>
    public static string Normalize(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>True when both paths name the same folder.</summary>
    public static bool AreSame(string a, string b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when candidate sits inside root (at least one path segment deeper).
    /// Equality returns false: the same folder is not "inside" itself.
    /// </summary>
    public static bool IsInside(string candidate, string root)
    {
        // Both sides are normalized first, so "D:\Game\." and "D:\Game\" compare equal and the
        // length check below means what it says.
        string c = Normalize(candidate);
        string r = Normalize(root);
        // Equal length or shorter cannot be strictly inside, which also makes the same folder
        // return false.
        if (c.Length <= r.Length) return false;
        if (!c.StartsWith(r, StringComparison.OrdinalIgnoreCase)) return false;
        // "C:\Game" must not match "C:\GameX": the character after the root's
        // prefix has to be a path separator.
        return r.EndsWith(Path.DirectorySeparatorChar) || c[r.Length] == Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// The reason a data move from source to target is refused, or null when the
    /// move may proceed. A move into the same folder or into a subfolder of the
    /// source would copy the tree into itself and then delete the "old" tree as a
    /// stale leftover.
    /// </summary>
    public static string? MoveRefusal(string source, string target)
    {
        // The same-folder check comes first so that case gets its own message; IsInside would also
        // reject it, but silently.
        if (AreSame(source, target))
            return "That is the current location. Choose a different directory.";
        // Only target inside source is refused. Moving to a parent of the source is not refused
        // here.
        if (IsInside(target, source))
            return "The new location is inside the current install, so the move " +
                "would delete its own copy. Pick a folder outside it.";
        return null;
    }
}
