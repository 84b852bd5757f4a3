using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BrabeVio.Models;

/// <summary>
/// A parsed changelog: one "## vversion - date" section per release (plus an optional "## Unreleased"),
/// bucketed by "### Section" headings, with "**scope:** text" bullets under each.
/// </summary>
public sealed record ChangelogDocument(IReadOnlyList<ChangelogEntry> Entries)
{
    /// <summary>
    /// TrimStart strips every leading U+FEFF, so a BOM-prefixed file still matches its first
    /// heading.
    /// </summary>
    private const char ByteOrderMark = '\uFEFF';

    // Reading never rejects a document: a line that does not parse is skipped, not reported.
    private static readonly Regex Heading =
        new(@"^(?<level>#{1,6})\s+(?<title>.*?)\s*$", RegexOptions.CultureInvariant);
    private static readonly Regex Release =
        new(@"^v(?<version>\S+)\s+-\s+(?<date>\d{4}-\d{2}-\d{2})$", RegexOptions.CultureInvariant);
    private static readonly Regex Bullet =
        new(@"^[-*+]\s+(?<body>.*)$", RegexOptions.CultureInvariant);

    /// <summary>Parse a CHANGELOG.md body; the Unreleased entry comes first, the rest in document order. Sections the parser does not know about are kept.</summary>
    public static ChangelogDocument Parse(string markdown)
    {
        ArgumentNullException.ThrowIfNull(markdown);

        var entries = new List<ChangelogEntry>();
        (string Version, string? Date, List<ChangelogChange> Changes)? entry = null;
        string? section = null;
        StringBuilder? bullet = null;

        // Splitting on '\n' alone leaves '\r' on CRLF lines; the TrimEnd below removes it before
        // matching.
        foreach (var raw in markdown.TrimStart(ByteOrderMark).Split('\n'))
        {
            var line = raw.TrimEnd();
            var heading = Heading.Match(line);

            if (heading.Success)
            {
                var level = heading.Groups["level"].Length;
                var title = heading.Groups["title"].Value;
                // Any level 1 or 2 heading closes the current entry; only Unreleased or "vX -
                // yyyy-mm-dd" opens a new one, so text under other headings is dropped until the
                // next match.
                if (level <= 2)
                {
                    EndEntry();
                    if (level == 2 && string.Equals(title, "Unreleased", StringComparison.OrdinalIgnoreCase))
                        entry = (ChangelogEntry.UnreleasedVersion, null, []);
                    else if (level == 2 && Release.Match(title) is { Success: true } release)
                        entry = (release.Groups["version"].Value, release.Groups["date"].Value, []);
                }
                else
                {
                    // Level 4 to 6 headings end the current bullet but keep the section.
                    EndBullet();
                    if (level == 3)
                        section = entry is null ? null : title;
                }
                continue;
            }

            var item = Bullet.Match(line);
            if (item is { Success: true })
            {
                EndBullet();
                // Bullets before the first "###" of an entry are not collected.
                if (entry is not null && section is not null)
                    bullet = new StringBuilder(item.Groups["body"].Value.Trim());
                continue;
            }

            // A blank line ends a bullet; any other plain line continues it, joined by one space.
            if (line.Length == 0)
                EndBullet();
            else
                bullet?.Append(' ').Append(line.Trim());
        }
        // Flushes the last entry, since no further heading comes to close it.
        EndEntry();

        // Unreleased entries go first; releases keep their file order, with no sorting by version
        // or date.
        return new([
            ..entries.Where(e => e.IsUnreleased),
            ..entries.Where(e => !e.IsUnreleased),
        ]);

        void EndBullet()
        {
            if (bullet is not null && entry is not null && section is not null)
                entry.Value.Changes.Add(ChangelogChange.FromBullet(section, bullet.ToString()));
            bullet = null;
        }

        void EndEntry()
        {
            EndBullet();
            // Entries with no changes, including an empty Unreleased, are left out.
            if (entry is { Changes: [_, ..] } completed)
                entries.Add(new ChangelogEntry(completed.Version, completed.Date, completed.Changes));
            entry = null;
            section = null;
        }
    }
}

public sealed record ChangelogEntry(string Version, string? Date, IReadOnlyList<ChangelogChange> Changes)
{
    /// <summary>The pseudo-version of the "Unreleased" section most projects keep above the newest release.</summary>
    public const string UnreleasedVersion = "Unreleased";

    public bool IsUnreleased => Version == UnreleasedVersion;

    /// <summary>How this entry reads in a window title.</summary>
    public string Title => IsUnreleased ? UnreleasedVersion : $"v{Version}";
}

/// <summary>
/// One bullet of a changelog entry. The changelog is editorial rather than a feed of commits, so a change
/// carries the area it touches (<see cref="Section"/>), an optional bolded "scope" it is filed under
/// (<see cref="Lead"/>), and the text itself.
/// </summary>
public sealed record ChangelogChange(string Section, string? Lead, string Text)
{
    /// <summary>Split a "**scope:** text" bullet apart; a scope-less bullet keeps its body as the text.</summary>
    internal static ChangelogChange FromBullet(string section, string body)
    {
        // Lead is text between a leading "**" and the next "**", e.g. "**ui:** fix" gives Lead
        // "ui:" and Text "fix".
        var close = body.StartsWith("**", StringComparison.Ordinal)
            ? body.IndexOf("**", startIndex: 2, StringComparison.Ordinal)
            : -1;
        // close of -1 (no closing marker) or 2 (empty "****") keeps the whole body as text.
        return close <= 2
            ? new(section, Lead: null, body.Trim())
            : new(section, Lead: body[2..close].Trim(), body[(close + 2)..].Trim());
    }
}
