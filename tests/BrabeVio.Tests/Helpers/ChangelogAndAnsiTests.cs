/*
 * Checks two text helpers. ChangelogDocument turns changelog markdown into versioned entries of
 * section-tagged changes, and ChangelogSections picks a badge brush and wrapped badge text for a
 * section name. AnsiParser splits terminal output into styled spans or strips its escape
 * sequences.
 */
using BrabeVio.Helpers;
using BrabeVio.Models;

namespace BrabeVio.Tests.Helpers;

public sealed class ChangelogAndAnsiTests
{
    [Fact]
    public void A_changelog_parses_into_entries_sections_and_bullets()
    {
        // The text starts with a BOM and uses CRLF. Bullets before any release or before any ###
        // section are dropped. A wrapped bullet line joins its bullet with one space, and "*" and
        // "+" count as bullets. A release with no changes and a "## Notes" heading give no entry,
        // and the leading "v" is removed from versions.
        var markdown = "\uFEFF# Changelog\r\n\r\n- stray bullet before any release\r\n" +
                       "## v1.2.0 - 2024-05-01\r\n- before any section\r\n### Launcher\r\n" +
                       "- **install:** resumes downloads\r\n  after a restart\r\n- plain change\r\n\r\n" +
                       "### Game\r\n* **** odd lead\r\n" +
                       "## v1.1.0 - 2024-04-01\r\n### Launcher\r\n" +
                       "## Notes\r\n- dropped\r\n" +
                       "## Unreleased\r\n### CI\r\n+ builds on Linux\r\n";

        var entries = ChangelogDocument.Parse(markdown).Entries;

        // Unreleased comes first though it is last in the text.
        Assert.Equal(["Unreleased", "1.2.0"], entries.Select(e => e.Version));
        Assert.Equal([new ChangelogChange("CI", null, "builds on Linux")], entries[0].Changes);
        Assert.Equal("2024-05-01", entries[1].Date);
        Assert.Equal(
            [
                new ChangelogChange("Launcher", "install:", "resumes downloads after a restart"),
                new ChangelogChange("Launcher", null, "plain change"),
                new ChangelogChange("Game", null, "**** odd lead"),
            ],
            entries[1].Changes);
    }

    [Theory]
    [InlineData(" game ", "AccentGoldBrush", "game")]
    [InlineData("Data Migration", null, "Data\nMigration")]
    [InlineData("Valrelio X", "AccentGoldBrush", "Valrelio X")]
    [InlineData("Internationalisation fixes", null, "Internationalisation\nfixes")]
    public void Section_badges_pick_a_brush_and_break_lines(string section, string? pinned, string badge)
    {
        // Rows with a pinned brush must get it. The others may get any palette entry, but the same
        // one whatever the case or trailing space.
        var brush = ChangelogSections.BrushKey(section);

        Assert.Equal(pinned ?? brush, brush);
        Assert.Contains(brush, ChangelogSections.Palette);
        Assert.Equal(brush, ChangelogSections.BrushKey(section.ToUpperInvariant() + " "));
        Assert.Equal(badge, ChangelogSections.BadgeText(section));
    }

    /// <summary>
    /// 31 is named 1, and 94 is bright blue, named 8 + 4 = 12. Truecolour values are clamped to
    /// 0..255. 256-colour 196 is the cube entry 196 - 16 = 180 = 5·36, giving 255,0,0, and 240 is
    /// grey step 8, so 8 + 8·10 = 88. Codes under 16 stay named. A 48;2 background is skipped with
    /// its three values before 1 turns bold on, and 39;22 and an empty SGR both reset.
    /// </summary>
    [Theory]
    [InlineData("\u001b[31m", "named 1")]
    [InlineData("\u001b[1;94m", "named 12 bold")]
    [InlineData("\u001b[38;2;300;128;-1m", "rgb 255,128,0")]
    [InlineData("\u001b[38;5;196m", "rgb 255,0,0")]
    [InlineData("\u001b[38;5;240m", "rgb 88,88,88")]
    [InlineData("\u001b[38;5;9m", "named 9")]
    [InlineData("\u001b[31;48;2;1;2;3;1m", "named 1 bold")]
    [InlineData("\u001b[1;31m\u001b[39;22m", "default")]
    [InlineData("\u001b[31m\u001b[m", "default")]
    public void Sgr_codes_set_the_style_of_the_text_after_them(string codes, string style)
    {
        // The last span is read as the styled one and there must be exactly two, so the escape
        // codes make no empty spans between them.
        var spans = AnsiParser.Parse("plain " + codes + "styled");

        Assert.Equal(new AnsiSpan("plain ", null, false), spans[0]);
        var (text, colour, bold) = spans[^1];
        var described = colour is null ? "default" : colour.Index is { } i ? $"named {i}" : $"rgb {colour.R},{colour.G},{colour.B}";
        Assert.Equal((2, "styled", style), (spans.Count, text, described + (bold ? " bold" : "")));
    }

    /// <summary>
    /// Non-SGR sequences such as ESC[2K go too. An unterminated sequence at the end is cut off, and
    /// an ESC not followed by "[" stays in the text.
    /// </summary>
    [Theory]
    [InlineData("a\u001b[2Kb\u001b[0mc", "abc")]
    [InlineData("kept\u001b[31", "kept")]
    [InlineData("lone \u001b escape", "lone \u001b escape")]
    public void Other_sequences_drop_out_of_the_text(string line, string text)
    {
        Assert.Equal(text, AnsiParser.Strip(line));
    }
}
