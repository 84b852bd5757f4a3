using System.Globalization;
using System.Text.Json.Serialization;

namespace BrabeVio.Models.Session;

/// <summary>
/// What the launcher shows in Discord's status for a running game: its scene, its level, the race in
/// progress. A value, so the state machine can be tested by feeding it events and comparing the result.
/// </summary>
public sealed record SessionStatus(
    [property: JsonPropertyName("activity")] SessionActivity Activity,
    [property: JsonPropertyName("movie")] string? Movie = null,
    [property: JsonPropertyName("level")] string? Level = null,
    [property: JsonPropertyName("track")] string? Track = null,
    [property: JsonPropertyName("mode")] string? Mode = null,
    [property: JsonPropertyName("players")] int? Players = null,
    [property: JsonPropertyName("result")] string? Result = null)
{
    /// <summary>The game is running, but there is nothing more to say about it.</summary>
    public static readonly SessionStatus Running = new(SessionActivity.Running);

    /// <summary>The game has closed, whether it logged a <c>session-end</c> or just stopped logging.</summary>
    public static readonly SessionStatus Ended = new(SessionActivity.Ended);

    /// <summary>
    /// A readable name for a race mode as the game logs it. Modes it doesn't know are passed through unchanged.
    /// </summary>
    public static string? ModeName(string? mode) => mode switch
    {
        "net-game-mgr-race" => "race",
        "net-game-mgr-deathmatch" => "deathmatch",
        "net-game-mgr-deathrace" => "deathrace",
        "net-game-mgr-rushhour" => "rush hour",
        _ => mode,
    };

    /// <summary>
    /// The player count a race logged. A count that can't be read is shown as no count, rather than a wrong one.
    /// </summary>
    public static int? ParsePlayers(string? players) =>
        int.TryParse(players, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;
}

/// <summary>
/// The status a game's log amounts to, read in the order the game wrote it.
/// </summary>
public sealed record SessionState(SessionStatus Current, SessionStatus BeforeEnd, SessionStatus? LastRace)
{
    private static readonly HashSet<string> LevelOnlyGames = new(StringComparer.Ordinal) { "valrelio1", "valrelio2", "valrelio3" };

    /// <summary>
    /// Derives a game's status from its session. <paramref name="processExited"/> wins over everything: a
    /// process that has exited is gone, whether or not it said goodbye.
    /// </summary>
    public static SessionState Of(SessionSnapshot session, bool processExited)
    {
        // A session without a start line: there's no game to describe, only whether it is still running.
        if (session.Start is null)
        {
            // BeforeEnd is Running here because no scene was ever read to fall back on.
            return new(processExited ? SessionStatus.Ended : SessionStatus.Running, SessionStatus.Running, null);
        }

        var levelOnly = session.Game is { } game && LevelOnlyGames.Contains(game);
        // Until the log shows a title, menu or race, the game counts as starting.
        var current = new SessionStatus(SessionActivity.Starting);
        SessionStatus? cutscene = null;
        SessionStatus? raceStart = null;
        SessionStatus? lastRace = null;
        var ended = false;
        foreach (var line in session.Lines)
        {
            // For these games only level loads and the session end count; titles, menus, races and
            // cutscenes in their logs are ignored.
            if (levelOnly && line.Event is not ("level-load" or "session-end"))
            {
                continue;
            }

            switch (line.Event)
            {
                case "title":
                    current = new SessionStatus(SessionActivity.Title);
                    break;

                case "menu-enter":
                    current = new SessionStatus(SessionActivity.Menus);
                    break;

                case "menu-exit":
                    current = new SessionStatus(SessionActivity.Loading);
                    break;

                case "level-load" when levelOnly:
                    current = new SessionStatus(SessionActivity.Playing, Level: line.Field("level"));
                    break;

                // A level load only names the level after a menu exit; in any other scene it is
                // ignored, so a load mid-race doesn't overwrite the race.
                case "level-load" when current.Activity == SessionActivity.Loading:
                    current = current with { Level = line.Field("level") };
                    break;

                case "race-start":
                    // Kept apart from current so a finish can reuse the start's track, mode and
                    // players after a menu or title has intervened.
                    raceStart = new SessionStatus(SessionActivity.Racing,
                        Track: line.Field("track"), Mode: line.Field("mode"), Players: SessionStatus.ParsePlayers(line.Field("players")));
                    current = raceStart;
                    break;

                case "race-finish":
                    // A finish with no start seen still reports a race, just without track, mode
                    // or players.
                    current = (raceStart ?? new SessionStatus(SessionActivity.Racing)) with
                    {
                        Activity = SessionActivity.Finished,
                        Result = line.Field("result"),
                    };
                    // Only finished races are remembered as the last race; a race-start alone
                    // never sets it.
                    lastRace = current;
                    break;

                case "cutscene-start":
                    cutscene = new SessionStatus(SessionActivity.Cutscene, Movie: line.Field("movie"));
                    break;

                case "cutscene-end":
                    cutscene = null;
                    break;

                case "session-end":
                    ended = true;
                    break;
            }
        }

        // An open cutscene outranks the scene underneath it, and a cutscene-end uncovers that
        // scene unchanged, since cutscenes never touch current.
        var before = cutscene ?? current;
        // BeforeEnd keeps what the player was doing even once the game has ended, so the last
        // scene can still be shown.
        return new(ended || processExited ? SessionStatus.Ended : before, before, lastRace);
    }
}
