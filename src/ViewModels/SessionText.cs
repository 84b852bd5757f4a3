using System.Globalization;
using BrabeVio.Models.Games;
using BrabeVio.Models.Session;

namespace BrabeVio.ViewModels;

/// <summary>
/// The words and clocks the pages show for a session: what the game is doing, how long it has
/// run, and what the last one came to. Pure: no clock, no store.
/// </summary>
public static class SessionText
{
    /// <summary>What the game is doing, as a line of its own: "Racing on Haven Forest".</summary>
    public static string Activity(SessionStatus status)
    {
        var text = Describe(status);
        return char.ToUpperInvariant(text[0]) + text[1..];
    }

    /// <summary>What the game is doing, to follow other text: "racing on Haven Forest".</summary>
    public static string Describe(SessionStatus status) => status.Activity switch
    {
        SessionActivity.Starting => "starting up",
        SessionActivity.Cutscene => "watching a cutscene",
        SessionActivity.Title => "at the title screen",
        SessionActivity.Menus => "in the menus",
        SessionActivity.Loading => status.Level is { } level ? "loading " + level : "loading",
        SessionActivity.Racing => "racing" + Race(status),
        SessionActivity.Finished => "finished a race" + Race(status) + Result(status),
        SessionActivity.Playing => status.Level is { } level ? "playing in " + level : "playing",
        SessionActivity.Ended => "closed",
        _ => "running",
    };

    /// <summary>How long, to the minute: "under a minute", "45 min", "2 h 5 min".</summary>
    public static string Duration(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.FromMinutes(1)) return "under a minute";
        return elapsed.TotalHours < 1
            ? $"{(int)elapsed.TotalMinutes} min"
            : $"{(int)elapsed.TotalHours} h {elapsed.Minutes} min";
    }

    /// <summary>A running clock, to the second: "4:07", "1:04:07". Negative time reads as zero.</summary>
    public static string Clock(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        return elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}"
            : $"{elapsed.Minutes}:{elapsed.Seconds:00}";
    }

    /// <summary>The game page's live line: "Racing on Haven Forest · 12 min".</summary>
    public static string Live(SessionStatus status, TimeSpan elapsed) =>
        $"{Activity(status)} · {Duration(elapsed)}";

    /// <summary>The last event the game wrote to its journal, or null before it wrote any.</summary>
    public static string? LastSaid(SessionSnapshot? session) =>
        session?.Lines is [.., var last] ? "Last said: " + last.Event : null;

    /// <summary>The game page's line for the last session; empty before the first one.</summary>
    public static string Summary(LastSession? last)
    {
        if (last is null) return "";
        var text = "Last session: " + Duration(TimeSpan.FromSeconds(last.Seconds));
        return last.LastStatus is { Activity: not (SessionActivity.Running or SessionActivity.Ended) } status
            ? text + ", " + Describe(status)
            : text;
    }

    /// <summary>The welcome-back toast for a session just credited, or null for one with no time.</summary>
    public static string? ExitToast(LastSession? last)
    {
        if (last is null || last.Seconds <= 0) return null;
        var text = $"You played {Duration(TimeSpan.FromSeconds(last.Seconds))}.";
        return last.LastRace is { } race ? $"{text} Last race: {Describe(race)}." : text;
    }

    private static string Race(SessionStatus status)
    {
        var text = status.Track is { } track ? " on " + track : "";
        var details = new List<string>();
        if (SessionStatus.ModeName(status.Mode) is { } mode) details.Add(mode);
        if (status.Players is { } players)
            details.Add(players.ToString(CultureInfo.InvariantCulture) + (players == 1 ? " player" : " players"));
        return details.Count == 0 ? text : $"{text} ({string.Join(", ", details)})";
    }

    private static string Result(SessionStatus status) =>
        status.Result is { Length: > 0 } result ? ": " + result : "";
}
