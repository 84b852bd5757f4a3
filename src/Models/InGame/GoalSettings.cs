using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using BrabeVio.Models.Games;

namespace BrabeVio.Models.InGame;

/// <summary>
/// pc-settings.gc: gk's PC settings, a Lisp form read at startup beginning with (settings.
///
/// Forms are edited in place rather than reassembled from a model: every line is kept, and a
/// change replaces only the line the form occupies.
/// </summary>
public sealed class GoalSettingsDocument
{
    private readonly List<string> _lines;
    private readonly string _newline;

    //  Form name to the line it opens on, for forms that sit directly in the settings form.
    private readonly Dictionary<string, int> _scalarLines;

    private GoalSettingsDocument(List<string> lines, string newline, Dictionary<string, int> scalarLines, string version)
    {
        _lines = lines;
        _newline = newline;
        _scalarLines = scalarLines;
        Version = version;
    }

    public string Version { get; }

    public static GoalSettingsDocument Parse(string text)
    {
        // A file with no CRLF at all is written back with bare LF; one CRLF anywhere makes every
        // line CRLF on write.
        var newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        // Splitting on LF and trimming CR keeps line positions the same for either ending, so
        // recorded indexes match Write's output.
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();

        if (lines.Count == 0 || !lines[0].TrimStart().StartsWith("(settings", StringComparison.Ordinal))
        {
            throw new FormatException("Expected a pc-settings.gc beginning with (settings; observed a file that does not.");
        }

        // The token after "(settings" is taken as the version; a header with nothing after it
        // gives an empty version.
        var header = lines[0].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var version = header.Length > 1 ? header[1] : "";

        var scalars = new Dictionary<string, int>(StringComparer.Ordinal);
        var depth = Depth(lines[0]);
        for (var i = 1; i < lines.Count; i++)
        {
            var raw = lines[i];
            var trimmed = raw.Trim();
            // Depth before this line is kept so only lines that both start and end at depth 1
            // count as direct children.
            var opening = depth;
            depth += Depth(raw);

            //  A top-level form lies entirely on its own line, and both parentheses of the
            //  form's name appear there.
            if (opening == 1 && depth == 1 && trimmed.StartsWith('(') && trimmed.EndsWith(')') &&
                Depth(trimmed[1..^1]) == 0)
            {
                var name = trimmed[1..^1].Split(' ', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                // A duplicated name keeps its first line; later copies are never read or changed.
                if (name != null && !scalars.ContainsKey(name)) scalars[name] = i;
            }
        }

        return new GoalSettingsDocument(lines, newline, scalars, version);
    }

    /// <summary>
    /// Whether the form is present.
    /// </summary>
    public bool Has(string key) => _scalarLines.ContainsKey(key);

    /// <summary>
    /// The tokens inside a form, its name removed: (pc-settings-mode windowed) reads back as
    /// ["windowed"]. Null when the form is absent. Tokens are returned raw.
    /// </summary>
    public IReadOnlyList<string>? Get(string key)
    {
        if (!_scalarLines.TryGetValue(key, out var index)) return null;

        //  Only forms that fit on one line are recorded, so the line holds it whole.
        var trimmed = _lines[index].Trim();
        // Tokens split on spaces only, so a quoted string containing a space comes back as several
        // tokens.
        return trimmed[1..^1].Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToList();
    }

    /// <summary>
    /// Set a scalar form to exactly these tokens, replacing the line it already occupies or
    /// adding one just before the form's close. An unknown key is added rather than rejected.
    /// </summary>
    public void Set(string key, params string[] tokens)
    {
        var rendered = tokens.Length == 0 ? $"({key})" : $"({key} {string.Join(' ', tokens)})";

        if (_scalarLines.TryGetValue(key, out var index))
        {
            var line = _lines[index];
            // The existing indentation is kept so the replaced line lines up with its neighbours.
            var indent = line[..(line.Length - line.TrimStart().Length)];
            _lines[index] = indent + rendered;
            return;
        }

        //  The form closes at the last bare close paren on its own line.
        var close = _lines.FindLastIndex(l => l.Trim() == ")");
        if (close < 0) throw new FormatException("Expected the settings form's closing line; observed none.");

        _lines.Insert(close, "  " + rendered);

        //  Lines at or after the insertion moved down, so their recorded positions move with them.
        foreach (var existing in _scalarLines.Keys.ToList())
        {
            // Without this shift every form below the insertion would point one line too high and
            // later edits would overwrite the wrong line.
            if (_scalarLines[existing] >= close) _scalarLines[existing]++;
        }

        _scalarLines[key] = close;
    }

    public string Write() => string.Join(_newline, _lines);

    private static int Depth(string line)
    {
        var depth = 0;
        var quoted = false;
        foreach (var c in line)
        {
            // Parentheses inside double quotes are ignored; escaped quotes are not recognised and
            // would flip the quoted state.
            if (c == '"') quoted = !quoted;
            if (quoted) continue;
            if (c == '(') depth++;
            else if (c == ')') depth--;
        }

        return depth;
    }
}

/// <summary>
/// How gk spells values in pc-settings.gc.
/// </summary>
public static class GoalValues
{
    public static string Bool(bool value) => value ? "#t" : "#f";

    /// <summary>
    /// Any token other than "#t" or "1", including "#f", "0" or garbage, reads as false.
    /// </summary>
    public static bool ParseBool(string token) => token is "#t" or "1";

    public static bool IsBoolToken(string token) => token is "#t" or "#f" or "0" or "1";

    /// <summary>
    /// Always four decimals with a dot separator, so 0.5 is written as 0.5000 whatever the user's
    /// locale.
    /// </summary>
    public static string Float(double value) => value.ToString("F4", CultureInfo.InvariantCulture);

    /// <summary>
    /// An unparsable token reads as 0 rather than failing the load.
    /// </summary>
    public static double ParseFloat(string token) =>
        double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    public static string Int(long value) => value.ToString(CultureInfo.InvariantCulture);

    public static long ParseInt(string token) =>
        long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
}

/// <summary>
/// One switch bound to a pc-settings form by its key.
/// </summary>
public sealed class ExtraToggle
{
    public ExtraToggle(string key, string label, bool value)
    {
        Key = key;
        Label = label;
        Value = value;
    }

    public string Key { get; }

    public string Label { get; }

    public bool Value { get; set; }
}
