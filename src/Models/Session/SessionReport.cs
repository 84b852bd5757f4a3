using System.Text.Json.Serialization;
using BrabeVio.Models.Games;

namespace BrabeVio.Models.Session;

/// <summary>
/// One session, summarised: what was played, when, for how long, and from which machine.
/// </summary>
public sealed record SessionReport(
    [property: JsonPropertyName("sid")] string Sid,
    [property: JsonPropertyName("game")] string Game,
    [property: JsonPropertyName("started_at")] DateTime StartedAt,
    [property: JsonPropertyName("ended_at")] DateTime EndedAt,
    [property: JsonPropertyName("seconds")] long Seconds,
    [property: JsonPropertyName("device")] string Device)
{
    /// <summary>
    /// Upper bound on the length of Device in any report built by For.
    /// </summary>
    public const int DeviceMaxLength = 64;
    public const string LauncherSidPrefix = "launcher-";

    /// <summary>
    /// Builds the report for a full session. Start and end times are truncated to
    /// whole seconds; without a journal SID a launcher SID is generated.
    /// </summary>
    public static SessionReport For(
        GameId game,
        DateTime startedUtc,
        DateTime exitUtc,
        long seconds,
        string journalSid,
        string machineName)
    {
        var started = AsUtc(startedUtc);

        // The exit time comes from the process and the elapsed time from the
        // game, so they can disagree by a clock edge. A report whose end precedes
        // its start is malformed, so the end yields to the summation rather than
        // the other way around.
        var summed = started + TimeSpan.FromSeconds(seconds);
        // For example, a start of 10:00:00 with 90 seconds sums to 10:01:30; an exit at 10:01:29
        // gives way to 10:01:30, while an exit at 10:01:35 is kept.
        var end = AsUtc(exitUtc) > summed
            ? AsUtc(exitUtc)
            : summed;

        return new SessionReport(
            Sid: string.IsNullOrEmpty(journalSid)
                ? $"{LauncherSidPrefix}{Guid.NewGuid()}"
                : journalSid,
            Game: GameCatalog.Get(game).RuntimeName,
            StartedAt: WholeSecond(started),
            EndedAt: WholeSecond(end),
            Seconds: seconds,
            Device: machineName.Length > DeviceMaxLength
                ? machineName[..DeviceMaxLength]
                : machineName);
    }

    static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        // A kind-unspecified value is taken to already be UTC rather than being
        // shifted a second time, which ToUniversalTime would do on a deserialized
        // timestamp the runtime left ambiguous.
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    /// <summary>
    /// Drops the sub-second ticks, so 10:01:30.750 becomes 10:01:30, never rounding up.
    /// </summary>
    static DateTime WholeSecond(DateTime utc)
        => new(utc.Ticks - (utc.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
}
