namespace BrabeVio.Models.Session;

/// <summary>Where a session is, in the player's eyes. A state, not an event.</summary>
public enum SessionActivity
{
    /// <summary>
    /// Running is 0, the value a default SessionActivity holds.
    /// </summary>
    Running,
    Starting,
    Cutscene,
    Title,
    Menus,
    Loading,
    Racing,
    Finished,
    Playing,
    Ended,
}

/// <summary>The game's language for the same moments.</summary>
public static class SessionEvents
{
    /// <summary>
    /// Constants compile into the code that uses them, so changing a value needs those callers
    /// rebuilt.
    /// </summary>
    public const string SessionStart = "session-start";
    public const string Title = "title";
    public const string MenuEnter = "menu-enter";
    public const string MenuExit = "menu-exit";
    public const string RaceStart = "race-start";
    public const string RaceFinish = "race-finish";
    public const string CutsceneStart = "cutscene-start";
    public const string CutsceneEnd = "cutscene-end";
    public const string LevelLoad = "level-load";
    public const string SessionEnd = "session-end";
}
