/*
 * Turns one raw journal line into a SessionLine, or null when it cannot be used. Parse first tries
 * the whole text through ParseWhole. If that fails, it tries again from the last place a compact
 * line opens. ParseWhole reads the JSON object into typed values for known keys and a string map
 * for everything else. It then rejects any line without a non-negative t, a non-empty ev and a
 * non-empty sid.
 */
using System.Text.Json;

namespace BrabeVio.Models.Session;

/// <summary>
/// One line of a session journal, parsed from the raw JSON the game wrote. Known keys
/// become typed properties; every other string-valued key is kept in Fields.
/// </summary>
public sealed record SessionLine
{
    /// <summary>
    /// Matches only this exact compact form, so a line that starts with a space or a different key
    /// order is never found as a retry point.
    /// </summary>
    const string LineOpening = """{"t":""";

    public long T { get; init; }
    public string Event { get; init; }
    public string Sid { get; init; }
    public IReadOnlyDictionary<string, string> Fields { get; init; }
    public int? Version { get; init; }
    public long? Pid { get; init; }
    public long? Dropped { get; init; }
    public string Raw { get; init; }

    public SessionLine(long T, string Event, string Sid, IReadOnlyDictionary<string, string> Fields,
        int? Version, long? Pid, long? Dropped, string Raw)
    {
        this.T = T;
        this.Event = Event;
        this.Sid = Sid;
        this.Fields = Fields;
        this.Version = Version;
        this.Pid = Pid;
        this.Dropped = Dropped;
        this.Raw = Raw;
    }

    /// <summary>
    /// Returns null for a key that was missing or whose value was not a JSON string.
    /// </summary>
    public string Field(string key)
        => Fields.TryGetValue(key, out var value) ? value : null;

    /// <summary>Returns null for a line that does not parse.</summary>
    public static SessionLine Parse(string raw)
    {
        var parsed = ParseWhole(raw);
        if (parsed is not null)
            return parsed;

        // A raw line may carry the remains of an earlier, cut-off line in front of a
        // complete one. Retry from the last place a line opens.
        var cut = raw.LastIndexOf(LineOpening, StringComparison.Ordinal);
        // -1 means no opening was found; 0 means the whole text was already tried. For example, in
        // `{"t":5,"ev{"t":7,...}` the cut is 10.
        if (cut <= 0)
            return null;

        // On a successful retry, Raw holds only the text from the cut onward.
        return ParseWhole(raw[cut..]);
    }

    static SessionLine ParseWhole(string raw)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(raw);
        }
        catch (JsonException)
        {
            return null;
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            long? t = null;
            string ev = null, sid = null;
            int? version = null;
            long? pid = null, dropped = null;
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var property in root.EnumerateObject())
            {
                var value = property.Value;
                // A known key whose value has the wrong type drops through to the string check. So
                // "t":"12" lands in Fields, t stays null, and the line is rejected.
                switch (property.Name)
                {
                    case "t" when value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var n):
                        t = n; continue;
                    case "ev" when value.ValueKind == JsonValueKind.String:
                        ev = value.GetString(); continue;
                    case "sid" when value.ValueKind == JsonValueKind.String:
                        sid = value.GetString(); continue;
                    case "v" when value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var v):
                        version = v; continue;
                    case "pid" when value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var p):
                        pid = p; continue;
                    case "dropped" when value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var d):
                        dropped = d; continue;
                }

                // Non-string values of unknown keys are discarded. For a repeated key, the later
                // value wins.
                if (value.ValueKind == JsonValueKind.String)
                    fields[property.Name] = value.GetString();
            }

            if (t is null or < 0 || string.IsNullOrEmpty(ev) || string.IsNullOrEmpty(sid))
                return null;

            return new SessionLine(t.Value, ev, sid, fields, version, pid, dropped, raw);
        }
    }
}
